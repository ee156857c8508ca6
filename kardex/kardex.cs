/*
 * Processes a batch of transfer inconsistencies received as XML. It first checks that every
 * article code exists in the article master. It then resolves company, branch, office and cost
 * center for the origin and destination warehouses, and splits the rows into SOBRANTE and FALTANTE
 * sets. For each set, ingresarkardex builds inventory movement header and detail tables through
 * KardexProxy: once against the central server for both warehouses and, if the pharmacy at
 * ipserver answers a ping, again against that server for the origin warehouse. validardupli checks
 * each built movement against tbl_maestromovinvent, and the merged tables go to
 * KardexProxy.grabar, whose reply is returned and also written to the Windows event log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using ObvoMex;

namespace kardex
{
    /// <summary>
    /// Each porcesarkardex call overwrites the fields, and the ingresarkardex calls it makes read
    /// them, so one instance carries one request at a time.
    /// </summary>
    public class kardex
    {
        //Lista de articulos nuevo
        private DataTable dtkardex = null;
        //se obtendrán los articulos del mater de articulos de la farmacia
        private DataTable dtMaestArt = null;
        /// <summary>
        /// Reset and rebuilt by every ingresarkardex call from company, the full movement type,
        /// branch, office and movement number; unlike the serie_factura column it keeps the whole
        /// type text rather than its first letter.
        /// </summary>
        private string seriefactura = "";

        /// <summary>
        /// The return value has three forms. It is "CONTINUA" when the XML has no rows or no
        /// SOBRANTE/FALTANTE rows. It is an error text when validation, the ping or any step fails.
        /// Otherwise it is the reply of grabar. Header values such as ipserver, num_traspaso,
        /// bodegas and usuario come from the first row only, so all rows are expected to belong to
        /// one transfer.
        /// </summary>
        public string porcesarkardex(string xml)
        {
            try
            {
                registrarLog("XML: " + xml);
                dtkardex = new DataTable();
                // A new DataTable cannot infer a schema from XML, so the XML must carry an inline
                // schema with columns such as codigo, cantidad and tipo_inconsistencia.
                dtkardex.ReadXml(new StringReader(xml));

                if (dtkardex != null && dtkardex.Rows.Count > 0)
                {
                    //IP FARMACIA
                    string ipserver = dtkardex.Rows[0]["ipserver"].ToString();
                    //Proxy articulo
                    KardexProxy kdx = new KardexProxy(Properties.Settings.Default.BaseIpMat, Properties.Settings.Default.usuario, Properties.Settings.Default.clave);

                    // Builds a quoted, comma-separated list of distinct codes for an SQL IN
                    // clause; for example, rows with codes A1, B'2 and A1 give "'A1','B''2'", two
                    // entries.
                    string codigoart = "";
                    foreach (DataRow fila in dtkardex.Rows)
                    {
                        if (codigoart.Equals(""))
                            codigoart = "'" + sqlTexto(fila["codigo"].ToString().Trim()) + "'";
                        else
                            if (!codigoart.Contains("'" + sqlTexto(fila["codigo"].ToString().Trim()) + "'"))
                            codigoart = codigoart + ",'" + sqlTexto(fila["codigo"].ToString().Trim()) + "'";
                    }
                    //Consultas articulos id de 002
                    dtMaestArt = kdx.sacarArticulos("002", codigoart);
                    //Si existen diferencias en cantidad de articulos se debe sacar error
                    if (dtMaestArt == null || (dtMaestArt.Rows.Count != codigoart.Split(',').Length))
                    {
                        // The count check above compares master rows with the entries in
                        // codigoart, so the two codes in the example must return exactly two rows.
                        // It also guarantees that the Select in ingresarkardex finds a row for
                        // every code.
                        registrarLog("Error: Existen Códigos de Artículos que no existen en el Catálogo de Artículos...Verifique");
                        return "Error: Existen Códigos de Artículos que no existen en el Catálogo de Artículos...Verifique";
                    }

                    // These values are read from the first row and stamped into every movement's
                    // reference, observations and num_documento.
                    string num_traspaso = dtkardex.Rows[0]["num_traspaso"].ToString();
                    string inconsistencia = dtkardex.Rows[0]["inconsistencia"].ToString();
                    string tiptra = dtkardex.Rows[0]["tipo_traspaso"].ToString();
                    #region campos
                    string compania = "";
                    string sucursal = "";
                    string oficina = "";
                    string bodega = dtkardex.Rows[0]["bodega_origen"].ToString();
                    string ccosto = "";

                    string compania2 = "";
                    string sucursal2 = "";
                    string oficina2 = "";
                    string ccosto2 = "";
                    string usuario = dtkardex.Rows[0]["usuario"].ToString();
                    string bodega2 = dtkardex.Rows[0]["bodega_destino"].ToString();
                    #endregion campos

                    // One query fetches both warehouses; the view filter then selects each one by
                    // idbodega.
                    DataTable dtb = kdx.EjecutarSQL("select * from tbl_bodegas with(nolock) where idbodega in ('" + sqlTexto(bodega) + "','" + sqlTexto(bodega2) + "')", "tbl_bodegas");
                    dtb.DefaultView.RowFilter = "idbodega='" + bodega + "'";
                    // Rows[0] throws when a warehouse is missing from tbl_bodegas; the catch at
                    // the end turns that into the returned error text.
                    compania = dtb.DefaultView.ToTable().Rows[0]["compania"].ToString();
                    sucursal = dtb.DefaultView.ToTable().Rows[0]["sucursal"].ToString();
                    oficina = dtb.DefaultView.ToTable().Rows[0]["oficina"].ToString();

                    dtb.DefaultView.RowFilter = "idbodega='" + bodega2 + "'";
                    compania2 = dtb.DefaultView.ToTable().Rows[0]["compania"].ToString();
                    sucursal2 = dtb.DefaultView.ToTable().Rows[0]["sucursal"].ToString();
                    oficina2 = dtb.DefaultView.ToTable().Rows[0]["oficina"].ToString();

                    // The CTCOSTO query covers both offices at once, and each filter below takes
                    // the first cost center matching the office alone.
                    DataTable dtc = kdx.EjecutarSQL("SELECT * FROM EasyContabilidad.dbo.CTCOSTO WITH(NOLOCK) WHERE compania in('" + sqlTexto(compania) + "','" + sqlTexto(compania2) + "') AND sucursal in('" + sqlTexto(sucursal) + "','" + sqlTexto(sucursal2) + "') AND oficina in ('" + sqlTexto(oficina) + "','" + sqlTexto(oficina2) + "')", "CTCOSTO");
                    dtc.DefaultView.RowFilter = "oficina='" + oficina + "'";
                    ccosto = dtc.DefaultView.ToTable().Rows[0]["ctcosto"].ToString();

                    dtc.DefaultView.RowFilter = "oficina='" + oficina2 + "'";
                    ccosto2 = dtc.DefaultView.ToTable().Rows[0]["ctcosto"].ToString();

                    #region validacion
                    // SOBRANTE and FALTANTE rows go to separate tables; rows with any other
                    // tipo_inconsistencia are ignored.
                    dtkardex.DefaultView.RowFilter = "tipo_inconsistencia='SOBRANTE'";
                    DataTable dtkardexbod = dtkardex.DefaultView.ToTable();
                    dtkardex.DefaultView.RowFilter = "tipo_inconsistencia='FALTANTE'";
                    DataTable dtkardexesmed = dtkardex.DefaultView.ToTable();
                    #endregion validacion

                    // With neither set present nothing is booked and the method falls through to
                    // "CONTINUA".
                    if (!(dtkardexbod.Rows.Count == 0 && dtkardexesmed.Rows.Count == 0))
                    {
                        // dssinven to dssinven4 are built against BaseIpMat, dssasien and
                        // dssasien2 against the pharmacy; each stays null when its row set is
                        // empty.
                        DataSet dssinven = null;
                        DataSet dssinven2 = null;
                        DataSet dssinven3 = null;
                        DataSet dssinven4 = null;
                        DataSet dssasien = null;
                        DataSet dssasien2 = null;
                        //Crear Maestro movinvent
                        List<noInsert> lstnoin = new List<noInsert>();

                        #region ingreso de traspasos
                        // Each set is booked twice with opposite movement types. SOBRANTE is
                        // TRASPASOS at the origin and STRASPASOS at the destination, and FALTANTE
                        // is the reverse. The destination calls still pass the origin office as
                        // oficinaorigen, so both sides carry the same reference text.
                        if (dtkardexbod != null && dtkardexbod.Rows.Count > 0)
                            dssinven = ingresarkardex(compania, sucursal, oficina, bodega
                                       , "TRASPASOS", "INCOBODSOB", oficina, usuario
                                       , ccosto, dtkardexbod, "USD", num_traspaso, tiptra, Properties.Settings.Default.BaseIpMat,inconsistencia);

                        if (dtkardexesmed != null && dtkardexesmed.Rows.Count > 0)
                            dssinven2 = ingresarkardex(compania, sucursal, oficina, bodega
                                       , "STRASPASOS", "INCOBODFAL", oficina, usuario
                                       , ccosto, dtkardexesmed, "USD", num_traspaso, tiptra, Properties.Settings.Default.BaseIpMat,inconsistencia);

                        if (dtkardexbod != null && dtkardexbod.Rows.Count > 0)
                            dssinven3 = ingresarkardex(compania2, sucursal2, oficina2, bodega2
                                       , "STRASPASOS", "INCOBODSOB", oficina, usuario
                                       , ccosto2, dtkardexbod, "USD", num_traspaso, tiptra, Properties.Settings.Default.BaseIpMat,inconsistencia);

                        if (dtkardexesmed != null && dtkardexesmed.Rows.Count > 0)
                            dssinven4 = ingresarkardex(compania2, sucursal2, oficina2, bodega2
                                       , "TRASPASOS", "INCOBODFAL", oficina, usuario
                                       , ccosto2, dtkardexesmed, "USD", num_traspaso, tiptra, Properties.Settings.Default.BaseIpMat,inconsistencia);
                        #endregion ingreso de traspasos


                        // verduplis collects error texts from validardupli. A DUPLICADO result
                        // instead adds that movement's serie_factura to lstnoin, which grabar
                        // receives as the series not to insert.
                        String verduplis = "";
                        // validardupli returns "OK" for a null dataset, so a missing set never
                        // reaches the Tables[0] access on DUPLICADO.
                        string dupli = validardupli(dssinven, Properties.Settings.Default.BaseIpMat);
                        if (!dupli.Equals("OK"))
                        {
                            if (dupli.Equals("DUPLICADO"))
                                lstnoin.Add(new noInsert { serie_factura = dssinven.Tables[0].Rows[0]["serie_factura"].ToString() });
                            else
                                verduplis = verduplis + dupli;
                        }

                        dupli = validardupli(dssinven2, Properties.Settings.Default.BaseIpMat);
                        if (!dupli.Equals("OK"))
                        {
                            if (dupli.Equals("DUPLICADO"))
                                lstnoin.Add(new noInsert { serie_factura = dssinven2.Tables[0].Rows[0]["serie_factura"].ToString() });
                            else
                                verduplis = verduplis + dupli;
                        }

                        dupli = validardupli(dssinven3, Properties.Settings.Default.BaseIpMat);
                        if (!dupli.Equals("OK"))
                        {
                            if (dupli.Equals("DUPLICADO"))
                                lstnoin.Add(new noInsert { serie_factura = dssinven3.Tables[0].Rows[0]["serie_factura"].ToString() });
                            else
                                verduplis = verduplis + dupli;
                        }

                        dupli = validardupli(dssinven4, Properties.Settings.Default.BaseIpMat);
                        if (!dupli.Equals("OK"))
                        {
                            if (dupli.Equals("DUPLICADO"))
                                lstnoin.Add(new noInsert { serie_factura = dssinven4.Tables[0].Rows[0]["serie_factura"].ToString() });
                            else
                                verduplis = verduplis + dupli;
                        }

                        // A ping with a 2500 ms timeout decides whether the pharmacy is reachable.
                        // Any status but Success, a timeout included, ends with the connection
                        // error below, even when verduplis already holds errors.
                        Ping myping = new Ping();
                        PingReply miresponse = myping.Send(ipserver, 2500);
                        myping.Dispose();
                        if (miresponse.Status == IPStatus.Success)
                        {
                            // Pharmacy movements are built only for the origin warehouse, each
                            // taking its movement number from the server at ipserver.
                            if (dtkardexbod != null && dtkardexbod.Rows.Count > 0)
                                dssasien = ingresarkardex(compania, sucursal, oficina, bodega
                                               , "TRASPASOS", "INCOBODSOB", oficina, usuario
                                               , ccosto, dtkardexbod, "USD", num_traspaso, tiptra, ipserver,inconsistencia);

                            if (dtkardexesmed != null && dtkardexesmed.Rows.Count > 0)
                                dssasien2 = ingresarkardex(compania, sucursal, oficina, bodega
                                               , "STRASPASOS", "INCOBODFAL", oficina, usuario
                                               , ccosto, dtkardexesmed, "USD", num_traspaso, tiptra, ipserver,inconsistencia);

                            dupli = validardupli(dssasien, ipserver);
                            if (!dupli.Equals("OK"))
                            {
                                if (dupli.Equals("DUPLICADO"))
                                    lstnoin.Add(new noInsert { serie_factura = dssasien.Tables[0].Rows[0]["serie_factura"].ToString() });
                                else
                                    verduplis = verduplis + dupli;
                            }
                            dupli = validardupli(dssasien2, ipserver);
                            if (!dupli.Equals("OK"))
                            {
                                if (dupli.Equals("DUPLICADO"))
                                    lstnoin.Add(new noInsert { serie_factura = dssasien2.Tables[0].Rows[0]["serie_factura"].ToString() });
                                else
                                    verduplis = verduplis + dupli;
                            }
                            // Errors from any of the six checks stop the run before anything is
                            // saved; duplicates alone do not.
                            if (!verduplis.Equals(""))
                                return verduplis;
                            #region Union de tablas
                            // Each dataset from TablasKardex is expected to hold at least four
                            // tables. For index i, dscabecera gets table i of the pharmacy
                            // datasets and dsdetalles gets table i of the central datasets, merged
                            // across sets. When no dataset yields a table for an index, nothing is
                            // added, so later tables shift down one position.
                            DataSet dscabecera = new DataSet();
                            DataSet dsdetalles = new DataSet();
                            //Union de tablas de kardex inventario y asiento
                            DataTable dtunique;
                            for (int i = 0; i < 4; i++)
                            {
                                //creación de cabeceras
                                dtunique = null;
                                if (dssasien != null)
                                    dtunique = dssasien.Tables[i].Copy();//cabecera
                                if (dssasien2 != null)
                                {
                                    if (dtunique != null)
                                        dtunique.Merge(dssasien2.Tables[i].Copy());//merge de la cebecera
                                    else
                                        dtunique = dssasien2.Tables[i].Copy();//cabecera
                                }
                                if (dtunique != null)
                                    dscabecera.Tables.Add(dtunique);

                                //Creación de detalles
                                dtunique = null;
                                // Table index 2 never takes the origin warehouse's central tables.
                                if (i != 2)
                                {
                                    if (dssinven != null)
                                        dtunique = dssinven.Tables[i].Copy();
                                    if (dssinven2 != null)
                                    {
                                        if (dtunique != null)
                                            dtunique.Merge(dssinven2.Tables[i].Copy());
                                        else
                                            dtunique = dssinven2.Tables[i].Copy();
                                    }
                                }

                                // For index 2, destination tables are added only when the
                                // destination office is "001"; with oficina2 "005", dsdetalles
                                // gets no table for index 2.
                                if (!(i == 2 && !oficina2.Equals("001")))
                                {
                                    if (dssinven3 != null)
                                    {
                                        if (dtunique != null)
                                            dtunique.Merge(dssinven3.Tables[i].Copy());
                                        else
                                            dtunique = dssinven3.Tables[i].Copy();
                                    }
                                    if (dssinven4 != null)
                                    {
                                        if (dtunique != null)
                                            dtunique.Merge(dssinven4.Tables[i].Copy());
                                        else
                                            dtunique = dssinven4.Tables[i].Copy();
                                    }
                                }
                                if (dtunique != null)
                                    dsdetalles.Tables.Add(dtunique);
                            }
                            #endregion Union de tablas


                            //Llamada al proxy
                            string resp = kdx.grabar(dscabecera, dsdetalles, ipserver, Properties.Settings.Default.usuario, Properties.Settings.Default.clave, lstnoin);
                            // The grabar reply is logged and returned unchanged to the caller.
                            registrarLog("RESP: " + resp);
                            return resp;
                        }
                        // Reached only when the ping did not succeed; nothing has been saved at
                        // this point.
                        registrarLog("Error: No existe Conección con la farmacia:" + oficina + " IP: " + ipserver + " Comuniquese con Redes");
                        return "Error: No existe Conección con la farmacia:" + oficina + " IP: " + ipserver + " Comuniquese con Redes";

                    }
                    // Reached when the XML held rows but none marked SOBRANTE or FALTANTE.
                    registrarLog("Resp: CONTINUA");
                    return ("CONTINUA");
                }
                // Reached when the XML produced no rows.
                registrarLog("Resp: CONTINUA");
                return ("CONTINUA");
            }
            catch (Exception e)
            {
                // Any exception, for example a missing warehouse, cost center or article row or a
                // failed proxy call, is logged and returned as text rather than rethrown, so
                // callers must inspect the returned string.
                registrarLog("ERROR: " + e.Message + " " + e.Source + " " + e.StackTrace);
                return (e.Message + " " + e.Source + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Doubles single quotes for embedding in SQL literals and filters: O'Brien becomes
        /// O''Brien, and null becomes an empty string.
        /// </summary>
        static string sqlTexto(object valor)
        {
            return valor == null ? "" : valor.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Writes each message as a Warning entry in the Application event log under the source
        /// INCONSISTENCIA.
        /// </summary>
        void registrarLog(string cadena)
        {
            EventLog ev = new EventLog();
            // The source is created on first use; CreateEventSource needs rights to register event
            // sources.
            if (!EventLog.SourceExists("INCONSISTENCIA"))
            {
                EventLog.CreateEventSource("INCONSISTENCIA", "Application");
            }
            ev.Source = "INCONSISTENCIA";
            ev.WriteEntry(cadena, EventLogEntryType.Warning);
            ev.Dispose();
        }

        /// <summary>
        /// GENERAR KARDEX INVENTARIO
        /// </summary>
        /// <param name="compania"></param>
        /// <param name="sucursal"></param>
        /// <param name="oficina"></param>
        /// <param name="idbodega"></param>
        /// <param name="tipo"></param>
        /// <param name="causa"></param>
        /// <param name="oficinaorigen"></param>
        /// <param name="usuario"></param>
        /// <param name="ctcosto"></param>
        /// <param name="dtarticulos"></param>
        /// <param name="moneda"></param>
        /// <param name="numtraspaso"></param>
        /// <param name="tipotraspaso"></param>
        /// <param name="ipserver"></param>
        /// <param name="numInco"></param>
        /// <returns></returns>
        DataSet ingresarkardex(string compania, string sucursal, string oficina, string idbodega
            , string tipo, string causa, string oficinaorigen, string usuario
            , string ctcosto, DataTable dtarticulos, string moneda, string numtraspaso, string tipotraspaso,
            string ipserver, string numInco)
        {
            // Fetches the movement number and the header and detail schemas, and makes the final
            // TablasKardex call, all against the server at ipserver, so each target server numbers
            // its own movements. Relies on dtMaestArt already being filled by porcesarkardex.
            KardexProxy kdx = new KardexProxy(ipserver, Properties.Settings.Default.usuario, Properties.Settings.Default.clave);
            seriefactura = "";
            DateTime fecha = DateTime.Now;
            //DataTable de encabezado
            DataTable dtEncKardex = kdx.crearCabeceraK();
            //DataTable del Detalle
            DataTable dtDetaKardex = kdx.crearDetalleK();
            // i and numseri both start at 0 and rise together, giving secuencial and
            // numerosecuencialmovimiento the same value on each detail row.
            int i = 0;
            //Traer Número Kardex
            Int64 numKardex = kdx.SacarNumMaestroMovInvent(compania, sucursal, oficina, idbodega, tipo);
            //Agregar Encabezado Kardex
            //ENCABEZADO
            DataRow row = dtEncKardex.NewRow();
            row["compania"] = compania;
            row["sucursal"] = sucursal;
            row["oficina"] = oficina;
            row["tipo_mov"] = tipo;
            row["num_mov"] = numKardex;//numero maestro de invebtario 
            row["fecha_mov"] = DateTime.Now;
            // fecha_mov on the header and fechamov for the details are separate DateTime.Now reads
            // and can differ slightly; fecharegistro and fechaingreso share fecha.
            DateTime fechamov = DateTime.Now;
            row["tx_referencia"] = "INCONSISTENCIA REF. INCONSISTENCIA " + oficinaorigen + " -> " + oficina + " #" + numKardex
                + " TIPO TRS=" + tipotraspaso + " NUM TRS=" + numtraspaso + " NUM INCO=" + numInco;
            row["tipo_idcliente"] = "R";
            row["numero_idcliente"] = "9999999999999";
            row["tipo_documento"] = "";
            row["num_documento"] = numtraspaso;

            row["monto"] = 0;
            row["idbodega"] = idbodega;
            row["contabilizado"] = DBNull.Value;
            row["fechacontabilizacion"] = DBNull.Value;
            row["tipocomprobante"] = DBNull.Value;
            row["numerocomprobante"] = DBNull.Value;
            row["estacionid"] = "1";
            row["userid"] = usuario;
            row["fecharegistro"] = fecha;
            row["fecha_ingreso_aduana"] = DBNull.Value;

            row["dui"] = null;
            row["orden_compra"] = "";
            row["factura_exterior"] = "";
            row["numero_referencia"] = null;
            row["fecha_vencimiento_pago"] = DBNull.Value;
            row["fecha_pago"] = DBNull.Value;

            row["idbodegadestino"] = null;
            row["tipo_mov_prod"] = null;
            row["num_mov_prod"] = DBNull.Value;
            row["excedente"] = DBNull.Value;
            row["tipo_mov_exc"] = null;
            row["num_mov_exc"] = DBNull.Value;
            row["ctcosto"] = ctcosto;
            row["cuenta_motivo"] = null;
            row["estado"] = "A";

            row["seriefactura"] = "";
            // The series takes only the first letter of tipo, so TRASPASOS and STRASPASOS differ
            // by T or S. For example, compania "01", TRASPASOS, INCOBODSOB, sucursal "02", oficina
            // "003" and number 15 give "01TINCOBODSOB0200315".
            row["serie_factura"] = compania + tipo[0] + causa + sucursal + oficina + numKardex;
            seriefactura = compania + tipo + sucursal + oficina + numKardex;
            row["noautorizacionsri"] = "";
            row["tipo_doc_inv"] = "";
            row["numero_doc_inv"] = "";
            row["tipo_causa"] = causa;
            row["observaciones"] = "TRASPASO TIPO:" + tipotraspaso + "; NUM:" + numtraspaso + "; INC:" + numInco;
            row["tipo_doc_exterior"] = "";
            row["sucursalasiento"] = sucursal;
            row["oficinaasiento"] = oficina;
            row["ctcostoasiento"] = ctcosto;
            dtEncKardex.Rows.Add(row);



            kdx = new KardexProxy(ipserver, Properties.Settings.Default.usuario, Properties.Settings.Default.clave);
            Int64 numseri = 0;
            //DETALLE
            DataRow row2;
            // One detail row is added per article row of the set, in input order, so a code
            // repeated in the XML yields several detail rows.
            foreach (DataRow fila in dtarticulos.Rows)
            {
                row2 = dtDetaKardex.NewRow();
                row2["compania"] = compania;
                row2["sucursal"] = sucursal;
                row2["oficina"] = oficina;
                row2["tipo_mov"] = tipo;
                row2["num_mov"] = numKardex;
                row2["codigo_producto"] = fila["codigo"].ToString().Trim();
                row2["secuencial"] = i;
                row2["fecha_mov"] = fechamov;

                #region cantidad y precio
                // Finds the master row by code with quotes doubled; the earlier count check
                // ensures datos[0] exists.
                DataRow[] datos = dtMaestArt.Select("codigo='" + sqlTexto(fila["codigo"].ToString().Trim()) + "'");
                // Quantity is scaled by valor_pos and price divided by it. For example, cantidad
                // 3, valor_pos 10 and ppp 12.5 give cantidad 30 and precio 1.25. A valor_pos of 0
                // throws DivideByZeroException, caught by porcesarkardex.
                row2["cantidad"] = Convert.ToInt64(fila["cantidad"]) * Convert.ToInt64(datos[0]["valor_pos"]);
                row2["precio"] = Math.Round((Convert.ToDecimal(datos[0]["ppp"])) / Convert.ToInt64(datos[0]["valor_pos"]), 4);
                #endregion cantidad y precio
                row2["tx_referencia"] = "INCONSISTENCIA REF. INCONSISTENCIA " + oficinaorigen + " -> " + oficina + " #" + numKardex
                    + " TIPO TRS=" + tipotraspaso + " NUM TRS=" + numtraspaso + " NUM INCO=" + numInco;
                row2["moneda"] = moneda;
                row2["idbodega"] = idbodega;
                row2["estacionid"] = "1";
                row2["userid"] = usuario;
                row2["fechaingreso"] = fecha;
                row2["fob"] = DBNull.Value;
                row2["flete"] = DBNull.Value;
                row2["otros_costos_importacion"] = DBNull.Value;
                row2["costo_importacion_unitario"] = DBNull.Value;
                row2["idbodegadestino"] = null;
                row2["saldoexistencias"] = DBNull.Value;
                row2["costopromedio"] = 0;
                row2["otros_gastos_nacionalizacion"] = DBNull.Value;
                row2["numerosecuencialmovimiento"] = numseri;

                row2["serie_factura"] = compania + tipo[0] + causa + sucursal + oficina + numKardex;
                row2["tipo_causa"] = causa;
                row2["entero"] = 0;
                row2["fraccion"] = 0;

                row2["iva_unitario"] = 0;
                row2["tbl_movinvent"] = 0;
                row2["cantidad_total"] = 0;
                // costo_inv multiplies the unscaled input quantity by the rounded unit price; with
                // the numbers above it is 3 × 1.25 = 3.75.
                row2["costo_inv"] = Convert.ToInt64(fila["cantidad"]) * Math.Round((Convert.ToDecimal(datos[0]["ppp"])) / Convert.ToInt64(datos[0]["valor_pos"]), 4);

                row2["costo_total"] = 0;
                row2["estado"] = "ACTIVO";
                row2["costo_unitario"] = 0;
                row2["ice_unitario"] = 0;
                dtDetaKardex.Rows.Add(row2);
                i++;
                numseri++;

            }
            // The returned dataset's Tables[0] is read by validardupli and porcesarkardex as the
            // header table, with columns such as serie_factura and num_documento.
            DataSet dsinventario = kdx.TablasKardex(dtEncKardex, dtDetaKardex, false,oficina,idbodega,compania,sucursal,true);
            return dsinventario;
        }


        /// <summary>
        /// Returns "OK" when there is nothing to check or no matching movement exists. It returns
        /// "DUPLICADO" when the header already exists on ipserver, or an error text naming ipserver
        /// when the query returns null.
        /// </summary>
        string validardupli(DataSet dsvalidar, string ipserver)
        {
            KardexProxy kdx = new KardexProxy(ipserver, Properties.Settings.Default.usuario, Properties.Settings.Default.clave);
            string consulta = "";
            // A null dataset, one without tables, or an empty header table counts as "OK".
            if (dsvalidar != null && dsvalidar.Tables.Count > 0)
            {
                DataTable dtvalidar = dsvalidar.Tables[0].Copy();
                if (dtvalidar != null && dtvalidar.Rows.Count > 0)
                {
                    // Matches the first header row on eight columns. Since observaciones holds the
                    // transfer type, the transfer number and the inconsistency, resubmitting the
                    // same request finds its earlier movement.
                    consulta = "SELECT * FROM dbo.tbl_maestromovinvent WITH(NOLOCK) WHERE Compania='"
                                + sqlTexto(dtvalidar.Rows[0]["Compania"]) + "' AND Sucursal='" + sqlTexto(dtvalidar.Rows[0]["Sucursal"]) + "' AND Oficina='"
                                + sqlTexto(dtvalidar.Rows[0]["Oficina"]) + "' AND idbodega='" + sqlTexto(dtvalidar.Rows[0]["idbodega"]) + "'"
                                + "   AND tipo_mov='" + sqlTexto(dtvalidar.Rows[0]["tipo_mov"]) + "'"
                                + "  AND num_documento='" + sqlTexto(dtvalidar.Rows[0]["num_documento"]) + "'"
                                + " AND tipo_causa='" + sqlTexto(dtvalidar.Rows[0]["tipo_causa"]) + "'"
                                + " AND observaciones='" + sqlTexto(dtvalidar.Rows[0]["observaciones"]) + "'"
                                + "  ";
                    DataTable dtval = kdx.EjecutarSQL(consulta, "tbl_maestromovinvent");
                    // A null result is treated as a failed query, not as "no rows".
                    if (dtval == null)
                        return "Error al sacar Datos en " + ipserver;
                    if (dtval.Rows.Count == 0)
                        return "OK";//continuar
                    return "DUPLICADO";//Guarda los insert en lstnoin
                }
            }
            return "OK";//continuar
        }

    }

}
