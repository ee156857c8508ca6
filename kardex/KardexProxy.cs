/*
 * Calculates stock quantities and running unit costs for the detail rows of an inventory movement,
 * then packages the updated tables for saving. TablasKardex is the entry point: it stores the
 * company, branch, office and warehouse context in fields and calls moverkardex. moverkardex loads
 * the movement-type catalog plus the article, warehouse-stock and current kardex rows for the
 * products involved. For each detail row it calls moverexistenciafarm to move quantities and
 * valorizarcosto to price the row. The helpers share those cached tables, the totals
 * montotmas/montotmen and the error flag; any helper failure goes to the Windows event log and
 * makes TablasKardex return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObvoMex;

namespace kardex
{
    public class KardexProxy
    {
        /// <summary>
        /// Set by the catch blocks of vertipo, afectacosto, valorkardex and valorizarcosto, which
        /// log and carry on; TablasKardex checks it once after all rows are processed.
        /// </summary>
        Boolean error = false;
        private long num_mov;
        ADRecepcion adRecepcion = null;               
        /// <summary>
        /// Context fields copied in by TablasKardex and read by every helper to filter queries and
        /// to build Find keys.
        /// </summary>
        string oficina = "";
        string idbodega = "";
        string compania = "";
        string sucursal = "";  
        /// <summary>
        /// Sum of costo_inv over rows whose naturaleza is "I" (montotmas) and over all other rows
        /// (montotmen); valorizarcosto accumulates them and TablasKardex copies them into the
        /// header's monto.
        /// </summary>
        decimal montotmas = 0, montotmen = 0;
        Boolean cabajus = false;
                     
        /// <summary>
        /// Caches filled by moverkardex for one TablasKardex call; valorizarcosto writes
        /// costo_total back into dtkardexart so the next row of the same product starts from the
        /// updated value.
        /// </summary>
        private System.Data.DataTable dtmovimientos =null;
        private System.Data.DataTable dtarticulos = null;
        private System.Data.DataTable dtbodegaproducto = null;
        private System.Data.DataTable dtkardexart = null;
        /// <summary>
        /// When true, PPP is treated as a package price and divided by the article's valor_pos to
        /// get a per-unit price, and quantities are split into entero and fraccion.
        /// </summary>
        private bool farmacia;
 
        public KardexProxy(String ipserver,string usuario, string clave)
        {
            // Builds a SQL Server connection string from the server, user and key given, with a
            // fixed initial catalog; every query goes through the single ADRecepcion built here.
            string cadenacon = "Data Source=" + ipserver + ";Initial Catalog=EasyGestionEmpresarial;User ID=" + usuario + ";Password=" + clave ;
            adRecepcion = new ADRecepcion(cadenacon);
        }


      


        /// <summary>
        /// metodo paraa crear la cabecera
        /// </summary>       

        public System.Data.DataTable crearCabeceraK()
        {
            // Delegates to ADRecepcion and returns its table unchanged.
            return adRecepcion.maestroMovInvent();
        }


        /// <summary>
        /// metodo para crear el detalle
        /// </summary>
        /// <returns></returns>
        public System.Data.DataTable crearDetalleK()
        {
            return adRecepcion.movInvent();
        }
           

        /// <summary>
        /// The header table must hold at least one row, since Rows[0] is written after the try
        /// block and an empty table throws there to the caller. The four returned tables are added
        /// to a new DataSet, which throws if any of them already belongs to another DataSet.
        /// </summary>
        public System.Data.DataSet TablasKardex(System.Data.DataTable dtCabMovInvent, System.Data.DataTable dtDetMovInvent, Boolean cargarini, string oficina,string idbodega,string compania,string sucursal,bool farmacia)
        {
            // Reset on every call because the same instance keeps totals and the error flag
            // between calls.
            montotmas = 0;
            montotmen = 0;
            error = false;

            try{
                this.compania = compania;
                this.sucursal = sucursal;
                this.oficina = oficina;                
                this.idbodega = idbodega;
                this.farmacia = farmacia;
                moverkardex(dtDetMovInvent, cargarini,dtCabMovInvent);          
            }
            catch (Exception ex)
           { 
                // Logs under the "INCONSISTENCIA" source of the Application log, creating the
                // source first when absent; the same pattern repeats in every helper's catch.
                System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog();
                bool existe = System.Diagnostics.EventLog.SourceExists("INCONSISTENCIA");
                if (!existe)
                    System.Diagnostics.EventLog.CreateEventSource("INCONSISTENCIA", "Application");
                eventLog.Source = "INCONSISTENCIA";
                eventLog.WriteEntry("Kardex" + ex.Message + " Kardex Funcion TablasKardex", System.Diagnostics.EventLogEntryType.Warning);
               return null;
            }

            // A single header gets whichever total is nonzero, preferring montotmas; e.g.
            // montotmas 0 and montotmen 15.50 gives monto 15.50.
            if (montotmas != 0)
                dtCabMovInvent.Rows[0]["monto"] = montotmas;
            else
                dtCabMovInvent.Rows[0]["monto"] = montotmen;

            // With two headers each row is matched by its own type, so an AJUSMAS row gets
            // montotmas and an AJUSMEN row gets montotmen, overriding the value set above.
            if (dtCabMovInvent.Rows.Count == 2)
            {
                if (dtCabMovInvent.Rows[0]["tipo_mov"].ToString().Equals("AJUSMAS"))
                    dtCabMovInvent.Rows[0]["monto"] = montotmas;
                if (dtCabMovInvent.Rows[0]["tipo_mov"].ToString().Equals("AJUSMEN"))
                    dtCabMovInvent.Rows[0]["monto"] = montotmen;
                if (dtCabMovInvent.Rows[1]["tipo_mov"].ToString().Equals("AJUSMAS"))
                    dtCabMovInvent.Rows[1]["monto"] = montotmas;
                if (dtCabMovInvent.Rows[1]["tipo_mov"].ToString().Equals("AJUSMEN"))
                    dtCabMovInvent.Rows[1]["monto"] = montotmen;
            }

          

            // Returns null after any helper failure, although the header monto and the cached
            // tables have already been changed by then.
            if (error) return null;


            //CREAR LA LLAVE PRIMARIA
            System.Data.DataColumn[] refLlavesprimarias1 = new System.Data.DataColumn[7];
            refLlavesprimarias1[0] = dtCabMovInvent.Columns["Compania"];
            refLlavesprimarias1[1] = dtCabMovInvent.Columns["sucursal"];
            refLlavesprimarias1[2] = dtCabMovInvent.Columns["oficina"];
            refLlavesprimarias1[3] = dtCabMovInvent.Columns["tipo_mov"];
            refLlavesprimarias1[4] = dtCabMovInvent.Columns["num_mov"];
            refLlavesprimarias1[5] = dtCabMovInvent.Columns["serie_factura"];
            refLlavesprimarias1[6] = dtCabMovInvent.Columns["tipo_causa"];
            
            dtCabMovInvent.PrimaryKey = refLlavesprimarias1;           

            // Lets new detail rows get their sequence number from the DataTable before the
            // nine-column key is applied.
            dtDetMovInvent.Columns["numerosecuencialmovimiento"].AutoIncrement = true;
            System.Data.DataColumn[] refLlavesprimarias2 = new System.Data.DataColumn[9];
            refLlavesprimarias2[0] = dtDetMovInvent.Columns["Compania"];
            refLlavesprimarias2[1] = dtDetMovInvent.Columns["sucursal"];
            refLlavesprimarias2[2] = dtDetMovInvent.Columns["oficina"];
            refLlavesprimarias2[3] = dtDetMovInvent.Columns["tipo_mov"];
            refLlavesprimarias2[4] = dtDetMovInvent.Columns["num_mov"];
            refLlavesprimarias2[5] = dtDetMovInvent.Columns["codigo_producto"];
            refLlavesprimarias2[6] = dtDetMovInvent.Columns["secuencial"];
            refLlavesprimarias2[7] = dtDetMovInvent.Columns["serie_factura"];
            refLlavesprimarias2[8] = dtDetMovInvent.Columns["tipo_causa"];
            
            dtDetMovInvent.PrimaryKey = refLlavesprimarias2;

            // dtarticulos and dtbodegaproducto exist only after moverkardex ran, so these keys
            // depend on the earlier try block having succeeded.
            System.Data.DataColumn[] refLlavesprimarias3 = new System.Data.DataColumn[2];
            refLlavesprimarias3[0] = dtarticulos.Columns["compania"];
            refLlavesprimarias3[1] = dtarticulos.Columns["codigo"];
            
            dtarticulos.PrimaryKey = refLlavesprimarias3;
            
            System.Data.DataColumn[] refLlavesprimarias4 = new System.Data.DataColumn[3];
            // Key order here is compania, idbodega, codigo, while moverexistenciafarm sets
            // compania, codigo, idbodega; each Find call supplies values in the order of the key
            // set just before it.
            refLlavesprimarias4[0] = dtbodegaproducto.Columns["compania"];
            refLlavesprimarias4[1] = dtbodegaproducto.Columns["idbodega"];
            refLlavesprimarias4[2] = dtbodegaproducto.Columns["codigo"];

            dtbodegaproducto.PrimaryKey = refLlavesprimarias4;
            
            

            // Returns header, detail, articles and warehouse stock together for the caller to pass
            // on to grabar.
            System.Data.DataSet kardex = new System.Data.DataSet();
            kardex.Tables.Add(dtCabMovInvent);
            kardex.Tables.Add(dtDetMovInvent);
            kardex.Tables.Add(dtarticulos);
            kardex.Tables.Add(dtbodegaproducto);
            return kardex;


        }
        
        /// <summary>
        /// Delegates to ADRecepcion; articulos has the same quoted, comma-separated form that
        /// moverkardex builds.
        /// </summary>
        public System.Data.DataTable sacarArticulos(String compania, String articulos)
        {
            return adRecepcion.sacarArticulos(compania,articulos);
        }
        
        

        /// <summary>
        /// Passes the SQL text and table name through to ADRecepcion unchanged.
        /// </summary>
        public System.Data.DataTable EjecutarSQL(string sql, string tabla)
        {
            return adRecepcion.ejecutarSql(sql, tabla);
        }

     
        /// <summary>
        /// Delegates the cause lookup to ADRecepcion.
        /// </summary>
        public System.Data.DataTable sacarcausas(String cod_causa, String descripcion,String abreviatura)
        {
            return adRecepcion.sacarcausas(cod_causa, descripcion, abreviatura);
        }

        /// <summary>
        /// Delegates to ADRecepcion; moverkardex calls it with an empty string to fill
        /// dtmovimientos.
        /// </summary>
        public System.Data.DataTable sacarMovimientos(String tipo_movimiento)
        {
            return adRecepcion.sacarMovimientos(tipo_movimiento);
        }
        /// <summary>
        /// Rows are processed in table order, and order matters because each row updates the cached
        /// quantities and costs that the next row of the same product reads.
        /// </summary>
        private void moverkardex(System.Data.DataTable dtkardex, Boolean cargarini, System.Data.DataTable dtCabMovInvent)
        {

            // Catalog that vertipo, afectacosto and tipodecosto filter by tipo_mov to read
            // naturaleza, afecta_costo and tipo_costo.
            dtmovimientos =adRecepcion.sacarMovimientos("");
                             
            // Builds a quoted list of product codes with embedded quotes doubled, e.g. codes A1
            // and B'2 give 'A1','B''2'; with no detail rows the list stays ''.
            String articulos = "''";
            foreach (System.Data.DataRow pos in dtkardex.Rows)
            {
                if (articulos.Equals("''"))
                    articulos = "'" + pos["codigo_producto"].ToString().Replace("'", "''") + "'";
                else
                    articulos = articulos + ",'" + pos["codigo_producto"].ToString().Replace("'", "''") + "'";
            }

         
            // All three lookups use the same code list, so one query per table covers every detail
            // row.
            dtarticulos = adRecepcion.sacarArticulos(compania, articulos);
            dtkardexart = adRecepcion.SacarKardexArt(articulos, oficina, idbodega, compania, sucursal);
            dtbodegaproducto = adRecepcion.sacarBodegaProducto(compania, sucursal, oficina, idbodega, articulos);
            
            for (int i = 0; i < dtkardex.Rows.Count; i++)
            {
                System.Data.DataRow pos = dtkardex.Rows[i];
                 
                    // Rows of type "Y" are skipped entirely: no quantity change and no costing.
                    if (!pos["tipo_mov"].ToString().Equals("Y"))
                    {
                        
                        String eos = vertipo(pos["tipo_mov"].ToString());
                        // eos is "I" or "E" from the catalog, or null when the type is missing;
                        // total is the resulting stock quantity that valorizarcosto then prices.
                        Int64 total = moverexistenciafarm(pos["codigo_producto"].ToString(), pos["cantidad"].ToString(), eos, cargarini);
                            
                        //calcular los costos
                        valorizarcosto(dtkardex, total, pos, afectacosto(pos["tipo_mov"].ToString()), eos,dtCabMovInvent);
                    }
                
            }
       
        }
        private String vertipo(String tipo)
        {
            try{
                System.Data.DataView dv = new System.Data.DataView(dtmovimientos);
                dv.RowFilter = "tipo_mov='"+ tipo +"'";
                System.Data.DataTable dt = dv.ToTable();
                // Throws when no catalog row matches; the catch then flags the error and returns
                // null, which matches no case in moverexistenciafarm's switch.
                return dt.Rows[0]["naturaleza"].ToString().Trim();
            }
            catch (Exception ex)
        {
          
            System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog();
            bool existe = System.Diagnostics.EventLog.SourceExists("INCONSISTENCIA");
            if (!existe)
                System.Diagnostics.EventLog.CreateEventSource("INCONSISTENCIA", "Application");
            eventLog.Source = "INCONSISTENCIA";
            eventLog.WriteEntry("Kardex" + ex.Message + " Kardex Funcion Ver Tipo", System.Diagnostics.EventLogEntryType.Warning);
            
            error = true;
            return null;
        }
        }

        private bool afectacosto(String tipo)
        {
            try{
                System.Data.DataView dv = new System.Data.DataView(dtmovimientos);
                dv.RowFilter = "tipo_mov='" + tipo + "'";
                System.Data.DataTable dt = dv.ToTable();
                // Any value other than exactly "N" counts as affecting cost, including blanks.
                return !dt.Rows[0]["afecta_costo"].ToString().Equals("N");
            }
            catch (Exception ex)
        {
            
            System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog();
            bool existe = System.Diagnostics.EventLog.SourceExists("INCONSISTENCIA");
            if (!existe)
                System.Diagnostics.EventLog.CreateEventSource("INCONSISTENCIA", "Application");
            eventLog.Source = "INCONSISTENCIA";
            eventLog.WriteEntry("Kardex" + ex.Message + " Kardex Funcion Afecta Costo", System.Diagnostics.EventLogEntryType.Warning);
            
            error = true;
            return false;
        }
        }
        /// <summary>
        /// No catch of its own, so a missing type throws into valorizarcosto's catch.
        /// </summary>
        private String tipodecosto(String tipo)
        {

            System.Data.DataView dv = new System.Data.DataView(dtmovimientos);
            dv.RowFilter = "tipo_mov='" + tipo + "'";
            System.Data.DataTable dt = dv.ToTable();
            return dt.Rows[0]["tipo_costo"].ToString().Trim();
        }
        /// <summary>
        /// Queries the kardex again for one article, whose code must already be quoted, instead of
        /// using the cached table.
        /// </summary>
        private String valorkardex(String articulo)
        {
            
            try{
                System.Data.DataTable dtkardexart;

                dtkardexart = adRecepcion.SacarKardexArt(articulo, oficina, idbodega, compania, sucursal);
                if (dtkardexart.Rows.Count > 0)
                {
                    // Takes costo_unitario from the last row returned, "" when there are none, and
                    // null on failure; the caller's decimal.Parse turns both "" and null into its
                    // fallback.
                    return dtkardexart.Rows[dtkardexart.Rows.Count - 1]["costo_unitario"].ToString();
                }
                else return "";
            }
            catch (Exception ex)
        {
            
            System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog();
            bool existe = System.Diagnostics.EventLog.SourceExists("INCONSISTENCIA");
            if (!existe)
                System.Diagnostics.EventLog.CreateEventSource("INCONSISTENCIA", "Application");
            eventLog.Source = "INCONSISTENCIA";
            eventLog.WriteEntry("Kardex" + ex.Message + " Kardex Funcion ValorKardex", System.Diagnostics.EventLogEntryType.Warning);
            
            error = true;
            return null;
        }
        }

    

    
        /// <summary>
        /// Este metodo grabar los valores de envase y fraccion en existencias
        /// </summary>
        /// <param name="articulo"></param>
        /// <param name="cantidad"></param>
        private Int64 moverexistenciafarm(String articulo, String cantidad, String eos, Boolean cargarini)
        {
           
            
            /*enterotot -> Esto es el valor que viene de la accion en unidades personalizadas mas la cantidad que trate
             
             enteroant ->   Bueno como estaba antes entero
             */
            Int64 enterotot = 0;//
            System.Data.DataTable dt = null;
            System.Data.DataColumn[] refLlavesprimarias = null;
            
            // Pass 0 updates the article row and pass 1 the warehouse row; when both exist, the
            // value returned is the one computed in pass 1.
            for (int k = 0; k < 2; k++)
            {
                if (k == 0)
                {
                    dt = dtarticulos;
                    refLlavesprimarias = new System.Data.DataColumn[2];
                }
                else
                {
                    dt = dtbodegaproducto;
                    refLlavesprimarias = new System.Data.DataColumn[3];
                    // Pass 1 adds idbodega as a third key column, and the key length is used below
                    // to tell the passes apart.
                    refLlavesprimarias[2] = dt.Columns["idbodega"];
                }

                refLlavesprimarias[0] = dt.Columns["compania"];
                refLlavesprimarias[1] = dt.Columns["codigo"];
                dt.PrimaryKey = refLlavesprimarias;
                System.Data.DataRow fil = null;

                if (refLlavesprimarias.Length == 2)
                    fil = dt.Rows.Find(new object[] { compania, articulo});
                else
                    fil = dt.Rows.Find(new object[] { compania, articulo, idbodega });
                if (fil != null)
                {
                    // cantidad must be a whole number; a decimal or empty text throws to the
                    // caller.
                    Int64 cant = Int64.Parse(cantidad);
                    Int64 enteroant = 0;

                    // Setting this key requires codigo_producto to be unique in dtkardexart;
                    // duplicate codes make the assignment throw.
                    dtkardexart.PrimaryKey = new System.Data.DataColumn[] { dtkardexart.Columns["codigo_producto"] };
                    System.Data.DataRow filkar = dtkardexart.Rows.Find(articulo);//performance
                    if (filkar != null)
                    {
                        // Previous kardex quantity; stays 0 when the product has no kardex row.
                        enteroant = Convert.ToInt64(filkar["cantidad_total"]);
                    }

                    // In this mode existencias is overwritten with the row's quantity instead of
                    // being added to or subtracted from.
                    if (cargarini)//fila corresponde el true cuando esta cargando el las existencias para nodesktop
                    {
                        enterotot = cant;// performance
                        fil["existencias"] = cant;//performance
                    }
                    else
                    {
                        // Example: kardex cantidad_total 10 and an "I" row of 3 gives 13, and
                        // existencias grows by 3; any other eos leaves both unchanged.
                        switch (eos)//performance
                        {
                            case "I":
                                enterotot = cant + enteroant;
                                fil["existencias"] = Convert.ToInt64(fil["existencias"]) + cant;
                                break;
                            case "E":
                                enterotot = enteroant - cant;
                                fil["existencias"] = Convert.ToInt64(fil["existencias"]) - cant;
                                break;
                        }
                    }

                    // Only the warehouse pass writes the new total back, so pass 0 and pass 1 both
                    // start from the same enteroant, and a later row of the same product starts
                    // from 13 in the example above.
                    if(filkar!=null)
                    {
                        if (refLlavesprimarias.Length == 3)//cont introducido para que no calcule las cantidad de movimientos en kardex con articulos en bodega
                            filkar["cantidad_total"] = enterotot;
                    }
                }
                else
                {

                    // With no article row, the result is the signed movement quantity alone, e.g.
                    // "E" of 4 gives -4; a missing warehouse row changes nothing.
                    if (refLlavesprimarias.Length == 2)//performance
                    {
                        switch (eos)
                        {
                            case "I":
                                enterotot = Int64.Parse(cantidad);
                                break;
                            case "E":
                                enterotot = Int64.Parse(cantidad) * -1;
                                break;


                        }
                    }
                }
            }

            // Returns 0 when neither row exists and eos is neither "I" nor "E".
            return enterotot;            
        }
        /// <summary>
        /// Public pass-through to the same ADRecepcion query that moverkardex uses.
        /// </summary>
        public System.Data.DataTable SacarKardexArt(string articulos, string oficina, string idbodega, string compania, string sucursal)
        {
            return adRecepcion.SacarKardexArt(articulos, oficina, idbodega, compania, sucursal);
        }
        /// <summary>
        /// Prices one detail row, writing precio, costo_inv, entero, fraccion, cantidad_total,
        /// costo_total and costo_unitario into it and updating the cached kardex and article rows.
        /// </summary>
        private void valorizarcosto(System.Data.DataTable dtKardex,Int64 total, System.Data.DataRow pos,Boolean afect,String eos, System.Data.DataTable dtCabMovInvent)
        {
          

            //performance 
            String paso = "";
            // paso and paso2 record the last step reached and are appended to the log message so a
            // failure can be located.
            String paso2 = "";
            try{
            String codigo_prod = pos["codigo_producto"].ToString().Trim();
            // Parsed as Int32, so quantities beyond the int range or with decimals throw into the
            // catch.
            Int64 cantidad=Int32.Parse(pos["cantidad"].ToString());
            String precio=pos["precio"].ToString();
            String costoinv = pos["costo_inv"].ToString();
           
            System.Data.DataView dv = new System.Data.DataView(dtarticulos);            
            // Filters by code only; dtarticulos was loaded for one company, and Rows[0] throws
            // when the code is absent.
            dv.RowFilter = "codigo='" + codigo_prod.Replace("'", "''") + "'";            
            System.Data.DataTable dt = dv.ToTable();            
            paso="S1";

            // valor_pos is the divisor between PPP and the per-unit price in farmacia mode and
            // between total and entero/fraccion; zero or non-numeric text makes those steps throw
            // into the catch.
            String valores = dt.Rows[0]["valor_pos"].ToString();
            
            //en caso con cero no sirven para el modulo de farmacia

           
            if (Decimal.Parse(precio) <= 0.01m || Decimal.Parse(costoinv) <= 0.01m)
            {
                // Reached when precio or costo_inv is at most 0.01: the price comes from PPP, e.g.
                // PPP 12 and valor_pos 10 in farmacia mode give 1.2000 per unit.
                if(farmacia)
                    precio = Math.Round((decimal.Parse( dt.Rows[0]["PPP"].ToString()) / Convert.ToInt64(valores)), 4).ToString();
                else
                precio = dt.Rows[0]["PPP"].ToString();

                pos["precio"] = Math.Round(decimal.Parse(precio),4);
                int cant = int.Parse(pos["cantidad"].ToString());
                // Cost is quantity times unrounded price, e.g. 4 units at 1.2 give costo_inv 4.8.
                pos["costo_inv"] = (cant) * decimal.Parse (precio);
                costoinv = pos["costo_inv"].ToString();
            }
            
             paso="S2";  
             //movimientos tipo kardex
             if (tipodecosto(pos["tipo_mov"].ToString()).Equals("K"))
                {
                    String precioanterior = "";
                    try
                    {
                        // For type "K" the price is the last kardex unit cost rounded to four
                        // places; any parse failure leaves it empty.
                        precioanterior = Math.Round(decimal.Parse( valorkardex("'"+codigo_prod.Replace("'", "''")+"'")) ,4).ToString();
                    }catch{
                        precioanterior="";
                    }
                    paso=precioanterior;
                        // Without a previous kardex cost the price falls back to PPP divided by
                        // valor_pos, regardless of farmacia mode.
                        if (precioanterior.Equals(""))
                            precio =Math.Round(decimal.Parse( dt.Rows[0]["PPP"].ToString()) / Convert.ToInt64(valores),4).ToString();
                    else
                        precio = precioanterior;

                    pos["precio"] = Math.Round(decimal.Parse(precio),4);
                    int cant = int.Parse(pos["cantidad"].ToString());
                    pos["costo_inv"] = (cant) * decimal.Parse(precio);
                    costoinv = pos["costo_inv"].ToString();
                }

             decimal costounimas = 0;//
            paso="S3";  
             //movimientos tipo de compra
            if (tipodecosto(pos["tipo_mov"].ToString()).Equals("M"))
             {
                 // For type "M" the price is always taken from PPP, replacing the value set by the
                 // earlier steps.
                 if(farmacia)
                    precio = Math.Round( decimal.Parse( dt.Rows[0]["PPP"].ToString()) / Convert.ToInt64(valores),4).ToString();
                else
                    precio = dt.Rows[0]["PPP"].ToString();

                pos["precio"] =   Math.Round(decimal.Parse(precio),4);
                int cant = int.Parse(pos["cantidad"].ToString());
                pos["costo_inv"] = (cant) * decimal.Parse(precio);
                costoinv = pos["costo_inv"].ToString();
             }

           //nuevo 
            decimal costounipos = decimal.Parse(precio);
            decimal mivalorpos = 0 ;
            paso="S4";

            if(farmacia)
                mivalorpos = Math.Round(decimal.Parse(dt.Rows[0]["PPP"].ToString()) / Convert.ToInt64(valores),4);
            else
                mivalorpos = decimal.Parse(dt.Rows[0]["PPP"].ToString());

                    /************************************inicio de performance************************************/
                    paso = "S5";                    
                    // An empty result marks the product's first kardex movement and selects the
                    // branch below.
                    System.Data.DataRow[] filaveri = dtkardexart.Select("codigo_producto='" + codigo_prod.Replace("'", "''") + "'");//performance

                    dtkardexart.PrimaryKey= new System.Data.DataColumn[] { dtkardexart.Columns["codigo_producto"] };
            System.Data.DataRow datos = dtkardexart.Rows.Find(codigo_prod);//performance
            
            if (farmacia)
            {
                // Splits the unit total into whole packages and remainder, e.g. 23 with valor_pos
                // 10 gives entero 2 and fraccion 3; integer division truncates toward zero, so -7
                // gives entero 0 and fraccion -7.
                pos["entero"] = total / Convert.ToInt64(valores);
                pos["fraccion"] = total - (total / Convert.ToInt64(valores) * Convert.ToInt64(valores));
            }
            else
            {
                // Outside farmacia mode fraccion is left as it was.
                pos["entero"] = total;
            }

            paso="S6";
                paso2 = "";
                // First movement: unit cost is the row price and costo_total is total times that
                // price, e.g. 5 units at 3 give 15.
                if (filaveri.Length == 0)
                {
                    paso2 = "S";
                    pos["cantidad_total"] = total;
                    costounimas = costounipos;
                    pos["costo_total"] = total * costounipos;
                    pos["costo_unitario"] = costounipos;

                    // Only "I" adds to montotmas; "E", null or any other naturaleza adds to
                    // montotmen.
                    if (eos.Equals("I"))
                    {
                        montotmas += Convert.ToDecimal(pos["costo_inv"]);                        
                    }
                    else
                    {
                        montotmen += Convert.ToDecimal(pos["costo_inv"]);                        
                    }

                }
                else
                {


                    // costo_total is the product's previous accumulated cost, and a zero price is
                    // replaced by the previous unit cost.
                    decimal costo_total = Convert.ToDecimal(datos["costo_total"]);
                    if(costounipos==0)
                    costounipos = Convert.ToDecimal(datos["costo_unitario"]);

                        pos["cantidad_total"] = total;
                        Int64 totalkardex = Int64.Parse(pos["cantidad_total"].ToString());
                        // Previous quantity in units, rebuilt as entero times valor_pos plus
                        // fraccion from the kardex row, e.g. 2 and 3 with valor_pos 10 give 23.
                        Int64 kardexant = Convert.ToInt64(datos["entero"]) * Convert.ToInt64(valores) + Convert.ToInt64(datos["fraccion"]);
                        decimal valorcosto = decimal.Parse(pos["costo_inv"].ToString());
                        Int64 cantidadvender = Int64.Parse(pos["cantidad"].ToString());


                    if (eos.Equals("I"))
                    {
                        montotmas += Convert.ToDecimal(pos["costo_inv"]);
                        // An entry adds its cost to the accumulated total.
                        pos["costo_total"] = Convert.ToDecimal(pos["costo_inv"]) + costo_total;

                        if (kardexant < 0 && totalkardex > 0)
                        {
                            // Coming back from negative stock, both absolute amounts are merged,
                            // e.g. kardexant -2, costo_total -10, buying 5 at 3 with total 3 gives
                            // (9 + 10) / (5 + 2) = 2.714; the divisor is at least 1 because
                            // kardexant is negative.
                            costounimas = ((total * costounipos) + Math.Abs(costo_total)) / (cantidadvender + Math.Abs(kardexant));
                        }
                        else
                        {
                            // Otherwise the unit cost is this row's own cost per unit, falling
                            // back to the price when total or quantity is zero to avoid dividing
                            // by zero.
                            if (total != 0 && cantidadvender != 0)
                            {
                                costounimas = valorcosto / cantidadvender;
                            }
                            else
                            {
                                
                                costounimas = costounipos;                                
                            }
                        }
                        
                    }
                    else
                    {
                            montotmen += Convert.ToDecimal(pos["costo_inv"]);

                                // A non-entry subtracts its cost from the accumulated total.
                                pos["costo_total"] = costo_total - Convert.ToDecimal(pos["costo_inv"]);

                        if (total != 0 && cantidadvender != 0)
                        {
                            costounimas = valorcosto / cantidadvender;                            
                        }
                        else
                        {
                            
                            costounimas = costounipos;                            
                        }
                    }
                    
                    // Written back so the next row of the same product builds on this total.
                    datos["costo_total"] = pos["costo_total"];
                    pos["costo_unitario"] = Math.Abs(costounimas);
                }

                // Only movement types that affect cost update the article's PPP; here the row's
                // costo_unitario is set to the signed value, replacing the absolute one written
                // above.
                if (afect)
                {
                    pos["costo_unitario"] = costounimas;

                    dtarticulos.PrimaryKey = new System.Data.DataColumn[] { dtarticulos.Columns["compania"],dtarticulos.Columns["codigo"] };
                    System.Data.DataRow filaart = dtarticulos.Rows.Find(new object[] { compania,codigo_prod});
                    if (filaart != null)
                    {

                        // In farmacia mode the unit cost is multiplied back by valor_pos to store
                        // a package price, e.g. 1.2 with valor_pos 10 gives 12.
                        if(farmacia)
                            filaart["ppp"] = Math.Abs(costounimas) * Convert.ToInt64(valores);
                        else
                            filaart["ppp"] = Math.Abs(costounimas);

                        filaart["fecha_mod_precios"] = DateTime.Now;
                    }
                }
                /************************************final de performance************************************/

            }
            catch (Exception ex)
            {
                
                System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog();
                bool existe = System.Diagnostics.EventLog.SourceExists("INCONSISTENCIA");
                if (!existe)
                    System.Diagnostics.EventLog.CreateEventSource("INCONSISTENCIA", "Application");
                eventLog.Source = "INCONSISTENCIA";
                eventLog.WriteEntry("Kardex" + ex.Message + paso + "--" + paso2 + " Kardex Funcion valorizarcosto", System.Diagnostics.EventLogEntryType.Warning);
                // Flags the failure but lets moverkardex continue with the next row, so
                // TablasKardex returns null only after every row has been tried.
                error = true;
            }
        }
        /// <summary>
        /// AJUSTE COSTO
        /// </summary>
         private decimal ingresarAjusteCosto(System.Data.DataTable dtKardex, System.Data.DataRow fil, decimal costoinv, Int64 cantitot, decimal costInvTota, decimal entero, decimal fraccion, System.Data.DataTable dtCabMovInvent)
        {
           
            
                // Only costoinv, costInvTota and cantitot take part in the result: total cost
                // divided by total quantity when costoinv is nonzero, otherwise 0; a zero cantitot
                // then throws DivideByZeroException.
                if (costoinv != 0)
                {

                    return costInvTota / cantitot;
                }
                else
                    return 0;
                  
            
           
        }


        
        /// <summary>
        /// Delegates to ADRecepcion and returns its number unchanged.
        /// </summary>
        public Int64 SacarSecuenciaMovInvent(String compania, String sucursal, String oficina, String idbodega)
        {
            return adRecepcion.SacarSecuenciaMovInvent(compania, sucursal, oficina, idbodega);
        }

        /// <summary>
        /// Delegates to ADRecepcion, adding the movement type to the context parameters.
        /// </summary>
        public Int64 SacarNumMaestroMovInvent(String compania, String sucursal, String oficina, String idbodega, String tipomov)
        {
            return adRecepcion.SacarNumMaestroMovInvent(compania, sucursal, oficina, idbodega, tipomov);
        }


        /// <summary>
        /// Passes both DataSets, the connection parameters and the noInsert list to ADRecepcion and
        /// returns its string result.
        /// </summary>
        public String grabar(System.Data.DataSet dsorigen, System.Data.DataSet dsdestino,String ipserver,String usuario,String clave,List<noInsert> noInsert)
        {
            return adRecepcion.grabar(dsorigen, dsdestino,ipserver,usuario,clave,noInsert);
        }


        


    }
}
