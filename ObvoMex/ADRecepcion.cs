/*
 * Reads inventory lookup data from SQL Server into named DataTables and writes stock levels and
 * movement rows to two databases. Each read builds a SQL string, binds its values as SqlParameter
 * objects and hands both to the private ejecutarSql. That method opens the shared coneccion, fills
 * a DataTable and closes it again; on failure it logs a warning and returns null. Item lists
 * arrive as one comma-separated string, which agregarLista splits into numbered parameters for an
 * IN clause. grabar applies one DataSet to a second server and another to the local connection,
 * each under its own transaction, and returns either an "OK" summary of the movement rows or the
 * error message.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Globalization;
using System.Text;

namespace ObvoMex
{
    /// <summary>
    /// Each instance owns one SqlConnection built from the constructor string. ejecutarSql opens
    /// and closes it around every query, and grabar holds it open for its local transaction.
    /// </summary>
    public class ADRecepcion
    {

        /// <summary>
        /// Used as a complete connection string, not a host name. It is kept so that grabar can
        /// create a second instance against the same database.
        /// </summary>
        private string ipserver;
        /// <summary>
        /// Shared by every query method and by grabar. ejecutarSql closes it before opening it
        /// again, so whatever a caller had open on it ends with the next query.
        /// </summary>
        public SqlConnection coneccion;
        public ADRecepcion(string ipserver)
        {
            this.ipserver = ipserver;
            coneccion = new SqlConnection(this.ipserver);
        }

        /// <summary>
        /// TOP 0 returns no rows, so the result is an empty table that carries only the column
        /// schema of tbl_maestromovinvent. ejecutarSql returns null on any failure, and so does
        /// this method.
        /// </summary>
        public DataTable maestroMovInvent()
        {
            DataTable datatab = new DataTable("tbl_maestromovinvent");
            try
            {
                string strsql = "SELECT top 0* FROM dbo.tbl_maestromovinvent ";
                datatab = ejecutarSql(strsql, "tbl_maestromovinvent");
                return datatab;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same as maestroMovInvent for tbl_movinvent: schema only, no rows, and null on failure.
        /// </summary>
        public DataTable movInvent()
        {
            DataTable datatab = new DataTable("tbl_movinvent");
            try
            {
                String strsql = "SELECT top 0* FROM dbo.tbl_movinvent ";
                datatab = ejecutarSql(strsql, "tbl_movinvent");
                return datatab;
            }
            catch (Exception)
            {
                return null;
            }

        }
        /// <summary>
        /// Filters by description prefix, and also by cause code and abbreviation when those are
        /// non-empty. If cod_causa or abreviatura is null, Equals throws, and the catch returns the
        /// empty table that has no columns.
        /// </summary>
        public DataTable sacarcausas(String cod_causa, String descripcion, String abreviatura)
        {
            DataTable datatab = new DataTable("tbl_tipocausa");
            try
            {
                // The prefix match happens on the server, so % or _ inside descripcion still act
                // as wildcards. An empty descripcion gives LIKE '%', which matches every non-null
                // description; for example "AJ" matches "AJUSTE".
                String strsql = "SELECT * FROM dbo.tbl_tipocausa WITH(NOLOCK) WHERE DESCRIPCION LIKE @descripcion + '%' ";
                if (!cod_causa.Equals(""))
                {
                    strsql = strsql + " and TIPO_CAUSA=@cod_causa";
                }
                if (!abreviatura.Equals(""))
                {
                    strsql = strsql + " and abreviatura =@abreviatura";
                }
                strsql += " ORDER BY DESCRIPCION";
                // All three parameters are bound even when their clause was not added to the
                // query. The server ignores a parameter the text never references.
                datatab = ejecutarSql(strsql, "tbl_tipocausa",
                    new SqlParameter("@descripcion", descripcion),
                    new SqlParameter("@cod_causa", cod_causa),
                    new SqlParameter("@abreviatura", abreviatura));
                return datatab;
            }
            catch (Exception) { return datatab; }
        }
        /// <summary>
        /// Returns active causes joined to movement types through tbl_tipomovcausa. With an empty
        /// mov there is no type filter, and a cause linked to several types appears once per link.
        /// </summary>
        public DataTable sacarcausas(String mov)
        {
            DataTable datatab = new DataTable("tbl_tipocausa");
            try
            {
                // The parameter takes the caller's value before mov is overwritten with the SQL
                // fragment below. If it were created after that line, it would bind the fragment
                // text instead.
                SqlParameter parametroMov = new SqlParameter("@mov", mov);
                if (!mov.Equals(""))
                {
                    mov = " AND m.TIPO_MOV=@mov ";
                }
                String strsql = "SELECT c.* FROM dbo.tbl_tipocausa c WITH(NOLOCK) " +
                                        "INNER JOIN dbo.tbl_tipomovcausa m WITH(NOLOCK) " +
                                        "ON c.TIPO_CAUSA = m.TIPO_CAUSA " +
                                        "WHERE c.estado='ACTIVO' "+ mov + " ORDER BY c.DESCRIPCION";
                datatab = ejecutarSql(strsql, "tbl_tipocausa", parametroMov);
                return datatab;
            }
            catch (Exception) { return datatab; }
        }

        /// <summary>
        /// Unlike the one-argument overload, this one includes INACTIVO types. On failure it
        /// returns an empty table, not null.
        /// </summary>
        public DataTable sacarMovimientos(string tipo_movimiento, string descripcion)
        {
            DataTable datatab = new DataTable("tbl_tipomov");
            try
            {
                string strsql;
                // Both parameters capture the raw values before the variables are reused as SQL
                // fragments. The description filter is a prefix LIKE, as in sacarcausas.
                SqlParameter[] parametros = { new SqlParameter("@tipo_mov", tipo_movimiento), new SqlParameter("@descripcion", descripcion) };
                if (!tipo_movimiento.Equals(""))
                    tipo_movimiento = " AND TIPO_MOV=@tipo_mov";
                if (!descripcion.Equals(""))
                    descripcion = " AND descripcion like @descripcion + '%'";

                strsql = "SELECT * FROM dbo.tbl_tipomov WITH(NOLOCK) WHERE ESTADO in('ACTIVO','INACTIVO') " + tipo_movimiento + descripcion + " ORDER BY DESCRIPCION";
                datatab = ejecutarSql(strsql, "tbl_tipomov", parametros);
                return datatab;
            }
            catch (Exception) { return datatab; }

        }

        /// <summary>
        /// Returns only ACTIVO types, and null on failure. grabar calls it with "" to load every
        /// active type once for vertipo.
        /// </summary>
        public DataTable sacarMovimientos(string tipo_movimiento)
        {
            DataTable datatab = new DataTable("tbl_tipomov");
            try
            {
                String strsql = "SELECT * FROM dbo.tbl_tipomov WITH(NOLOCK) WHERE ESTADO='ACTIVO' ";
                if (!tipo_movimiento.Equals(""))
                    strsql = strsql + " AND TIPO_MOV=@tipo_mov";
                strsql += " ORDER BY DESCRIPCION ";
                datatab = ejecutarSql(strsql, "tbl_tipomov", new SqlParameter("@tipo_mov", tipo_movimiento));
                return datatab;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// articulos is a list such as "'A1','B2'" that agregarLista parses. A parse error throws
        /// inside the try, and the caller gets the empty table that has no columns.
        /// </summary>
        public DataTable sacarArticulos(string compania, string articulos)
        {
            DataTable datatab = new DataTable("tbl_articulos");
            try
            {
                List<SqlParameter> parametros = new List<SqlParameter>();
                parametros.Add(new SqlParameter("@compania", compania));
                // agregarLista runs while the string is being built and appends @art0, @art1, and
                // so on after @compania.
                String strsql = "SELECT * FROM dbo.tbl_articulos WHERE compania=@compania and codigo IN (" + agregarLista(parametros, articulos) + ")";
                datatab = ejecutarSql(strsql, "tbl_articulos", parametros.ToArray());
                return datatab;
            }
            catch (Exception) { return datatab; }
        }

        public DataTable sacarBodegaProducto(string compania, string sucursal, string oficina, string idbodega, string articulos)
        {
            DataTable datatab = new DataTable("tbl_bodegaproducto");
            try
            {
                String strsql ="SELECT * FROM dbo.tbl_bodegaproducto WHERE compania=@compania and sucursal=@sucursal and oficina=@oficina and idbodega=@idbodega ";
                List<SqlParameter> parametros = new List<SqlParameter>();
                parametros.Add(new SqlParameter("@compania", compania));
                parametros.Add(new SqlParameter("@sucursal", sucursal));
                parametros.Add(new SqlParameter("@oficina", oficina));
                parametros.Add(new SqlParameter("@idbodega", idbodega));
                // The exact text "''" drops the code filter, so every product row of the warehouse
                // is returned. Passed to agregarLista, the same text would parse as one
                // empty-string code and match only codigo = ''.
                if (!articulos.Equals("''"))
                    strsql = strsql + " AND codigo IN (" + agregarLista(parametros, articulos) + ")";
                datatab = ejecutarSql(strsql, "tbl_bodegaproducto", parametros.ToArray());
                return datatab;
            }
            catch (Exception) { return datatab; }
        }

        /// <summary>
        /// For each article in art, returns its most recent ACTIVO movement row at the given
        /// company, branch, office and warehouse. The rows are ordered by date and sequence.
        /// </summary>
        public DataTable SacarKardexArt(string art, string oficina,string idbodega,string compania,string sucursal)
        {
            DataTable datatab = new DataTable("tbl_movinvent");
            try
            {
                List<SqlParameter> parametros = new List<SqlParameter>();
                parametros.Add(new SqlParameter("@oficina", oficina));
                parametros.Add(new SqlParameter("@idbodega", idbodega));
                parametros.Add(new SqlParameter("@compania", compania));
                parametros.Add(new SqlParameter("@sucursal", sucursal));
                // The four location parameters are added first. agregarLista then appends one @art
                // parameter per article, and the SQL is built with the returned names.
                String listaArt = agregarLista(parametros, art);
                // ROW_NUMBER numbers each product's movements newest first, by fecha_mov and then
                // by sequence, and Number=1 keeps only the newest. For example, product 7 with
                // (day 1, seq 10), (day 2, seq 12) and (day 2, seq 15) keeps seq 15. TOP 100
                // PERCENT is what lets SQL Server accept ORDER BY inside the derived table; that
                // ordering does not change the result. The full row is then fetched by joining on
                // the sequence number plus the location columns.
                String strsql = "SELECT k.* FROM dbo.tbl_movinvent as k inner JOIN " +
                                "(" +
                                "    SELECT TOP 100 PERCENT ROW_NUMBER() OVER(PARTITION BY codigo_producto ORDER BY codigo_producto,fecha_mov desc,NumeroSecuencialMovimiento desc) " +
                                "    AS 'Number',fecha_mov,codigo_producto,NumeroSecuencialMovimiento " +
                                "    FROM dbo.tbl_movinvent " +
                                "    WHERE Oficina=@oficina" +
                                " AND idbodega=@idbodega" +
                                " AND Compania=@compania" +
                                " AND Sucursal=@sucursal" +
                                " and codigo_producto IN (" + listaArt + ")"+
                                " AND Estado='ACTIVO' " +
                                "    GROUP BY fecha_mov,codigo_producto,NumeroSecuencialMovimiento " +
                                "    ORDER BY codigo_producto,fecha_mov desc,NumeroSecuencialMovimiento DESC" +
                                ")N ON k.NumeroSecuencialMovimiento=n.NumeroSecuencialMovimiento AND k.Oficina=@oficina AND k.idbodega=@idbodega AND k.Compania=@compania AND k.Sucursal=@sucursal AND NUMBER=1 order by k.fecha_mov,k.NumeroSecuencialMovimiento";
                datatab = ejecutarSql(strsql, "tbl_movinvent", parametros.ToArray());
                return datatab;
            }
            catch (Exception) { return datatab; }
        }
        /// <summary>
        /// Returns the next movement sequence for one location: the current maximum plus 1, or 1
        /// when the location has no rows. For example, a maximum of 41 gives 42. If ejecutarSql
        /// returns null, Rows throws and the method returns -1.
        /// </summary>
        public long SacarSecuenciaMovInvent(string compania, string sucursal, string oficina, string idbodega)
        {
            DataTable datatab = new DataTable("tbl_movinvent");
            try
            {
                // The value is only read and nothing reserves it. It therefore holds only until
                // another row is inserted for the same location.
                String strsql = "SELECT ISNULL(MAX(NumeroSecuencialMovimiento),0)+1 " +
                                "FROM  dbo.tbl_movinvent WITH(NOLOCK)  " +
                                "WHERE Compania=@compania" +
                                " AND Sucursal=@sucursal" +
                                " AND Oficina=@oficina" +
                                " AND idbodega=@idbodega";
                datatab = ejecutarSql(strsql, "tbl_movinvent",
                    new SqlParameter("@compania", compania),
                    new SqlParameter("@sucursal", sucursal),
                    new SqlParameter("@oficina", oficina),
                    new SqlParameter("@idbodega", idbodega));
                return Convert.ToInt64(datatab.Rows[0][0]);
            }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Returns the highest num_mov plus 1 for the company, branch, office and movement type, or
        /// 1 when there is none, and -1 on failure. idbodega is accepted but is not part of the
        /// filter, so every warehouse of the office shares one numbering.
        /// </summary>
        public long SacarNumMaestroMovInvent(string compania, string sucursal, string oficina, string idbodega,string tipomov)
        {
            DataTable datatab = new DataTable("tbl_maestromovinvent");
            try
            {
                String strsql = "SELECT isnull(MAX(num_mov),0)+1 " +
                                "FROM  dbo.tbl_maestromovinvent " +
                                "WHERE Compania=@compania" +
                                " AND Sucursal=@sucursal" +
                                " AND Oficina=@oficina" +
                                " and tipo_mov=@tipo_mov";
                datatab = ejecutarSql(strsql, "tbl_maestromovinvent",
                    new SqlParameter("@compania", compania),
                    new SqlParameter("@sucursal", sucursal),
                    new SqlParameter("@oficina", oficina),
                    new SqlParameter("@tipo_mov", tipomov));
                return Convert.ToInt64(datatab.Rows[0][0]);
            }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Overload with no parameters: any values must already be written into the SQL text.
        /// </summary>
        public DataTable ejecutarSql(String sql, String tabla)
        {
            return ejecutarSql(sql, tabla, new SqlParameter[0]);
        }

        private DataTable ejecutarSql(String sql, String tabla, params SqlParameter[] parametros)
        {
            try
            {
                 
                    // Closing first means Open below succeeds even if an earlier call or a caller
                    // left coneccion open. Any error from Close is ignored.
                    try
                    {
                        coneccion.Close();

                    }
                    catch { }
                
                DataTable dts = new DataTable(tabla);
                SqlDataAdapter dad = new SqlDataAdapter(sql, coneccion);
                // A null value becomes "" rather than DBNull. A null argument therefore compares
                // against empty strings in the WHERE clause instead of matching nothing.
                foreach (SqlParameter parametro in parametros)
                    if (parametro.Value == null) parametro.Value = "";
                // The caller's SqlParameter objects themselves are attached to this command's
                // collection.
                dad.SelectCommand.Parameters.AddRange(parametros);
                coneccion.Open();
                dad.Fill(dts);
                coneccion.Close();
                return dts;
            }
            catch (Exception e)
            {
                // Writes a warning to the Application log under the source INCONSISTENCIA and
                // creates that source if it does not exist yet. Creating a source requires
                // permission to register event sources. The null returned here becomes null, an
                // empty table or -1 in the callers.
                EventLog eventLog = new EventLog();
                if (!EventLog.SourceExists("INCONSISTENCIA"))
                    EventLog.CreateEventSource("INCONSISTENCIA", "Application");
                // Create an EventLog instance and assign its source.
                eventLog.Source = "INCONSISTENCIA";

                // Write a warning entry to the event log.   
                eventLog.WriteEntry("Kardex" + e.Message + " Kardex Funcion TablasKardex", EventLogEntryType.Warning);
                coneccion.Close();
                return null;
            }
        }

        private string agregarLista(List<SqlParameter> parametros, string lista)
        {
            List<string> nombres = new List<string>();
            int i = 0;
            while (i < lista.Length)
            {
                while (i < lista.Length && char.IsWhiteSpace(lista[i])) i++;
                object valor;
                // A quoted item runs to the next lone quote. A doubled quote inside it stands for
                // one literal quote.
                if (i < lista.Length && lista[i] == '\'')
                {
                    StringBuilder sb = new StringBuilder();
                    i++;
                    while (true)
                    {
                        // A quote that is never closed is a FormatException.
                        if (i >= lista.Length) throw new FormatException();
                        if (lista[i] == '\'')
                        {
                            if (i + 1 < lista.Length && lista[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(lista[i++]);
                    }
                    valor = sb.ToString();
                }
                else
                {
                    // An unquoted item runs to the next comma and is parsed with the invariant
                    // culture. So "12.5" is one number, "12,5" becomes two items, and "ABC"
                    // throws.
                    int fin = lista.IndexOf(',', i);
                    if (fin < 0) fin = lista.Length;
                    valor = decimal.Parse(lista.Substring(i, fin - i).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
                    i = fin;
                }
                while (i < lista.Length && char.IsWhiteSpace(lista[i])) i++;
                // After an item, only a comma or the end of the string may follow, so "'A' 'B'"
                // throws.
                if (i < lista.Length && lista[i] != ',') throw new FormatException();
                // Steps past the comma. A trailing comma ends the loop with no extra item. An
                // empty item between two commas reaches decimal.Parse("") and throws.
                i++;
                // Numbering starts at @art0 on every call, so a single parameter list can take
                // only one call without duplicate names.
                string nombre = "@art" + nombres.Count;
                nombres.Add(nombre);
                parametros.Add(new SqlParameter(nombre, valor));
            }
            return string.Join(",", nombres.ToArray());
        }

        private string agregarParametro(SqlCommand comando, object valor)
        {
            string nombre = "@p" + comando.Parameters.Count;
            comando.Parameters.AddWithValue(nombre, valor ?? DBNull.Value);
            return nombre;
        }

        /// <summary>
        /// Writes the tables of dsorigen to the server named by ipserver through cnMatriz, and the
        /// tables of dsdestino to this instance's connection. Each side has its own transaction.
        /// Rows whose serie_factura appears in noInsert are not inserted. On success it returns
        /// "OK^{...}" listing the movement rows, or "OK|{}" when there are none; on failure it
        /// returns the exception message.
        /// </summary>
        public string grabar(DataSet dsorigen, DataSet dsdestino, string ipserver, string usuario, string clave, List<noInsert> noInsert)
        {
            // This runs before the try, so a failure to open the local connection or to start its
            // transaction reaches the caller as an exception, not as a returned message.
            coneccion.Open();
            SqlTransaction transaccion = coneccion.BeginTransaction("sqlgrabarMat");
            SqlConnection cnMatriz = new SqlConnection();
            SqlTransaction transaccionmatriz = null;
            try
            {
                // Builds a SQL Server login string from the ipserver, usuario and clave arguments;
                // the catalog is fixed in the text.
                string cadconn = "Data Source=" + ipserver + ";Initial Catalog=EasyGestionEmpresarial;User ID=" + usuario + ";Password=" + clave;
                cnMatriz = new SqlConnection(cadconn);
                cnMatriz.Open();
                transaccionmatriz = cnMatriz.BeginTransaction("sqlgrabarFarm");
                SqlCommand sqlInsertMatriz = new SqlCommand();
                sqlInsertMatriz.Connection = cnMatriz;
                sqlInsertMatriz.Transaction = transaccionmatriz;
                SqlCommand sqlInsertLocal = new SqlCommand();
                sqlInsertLocal.Transaction = transaccion;
                sqlInsertLocal.Connection = coneccion;

                // Table names are matched case-insensitively through ToUpper, and tables with any
                // other name are skipped. Every statement reuses one command bound to the remote
                // transaction.
                foreach (DataTable dt in dsorigen.Tables)
                {
                    switch (dt.TableName.ToUpper())
                    {

                        case "TBL_ARTICULOS":
                            foreach (DataRow drow in dt.Rows)
                            {
                                sqlInsertMatriz.Parameters.Clear();
                                // Sets existencias matched only by codigo, so every row with that
                                // code on the remote side takes the new value.
                                sqlInsertMatriz.CommandText = "update tbl_articulos set existencias=" + agregarParametro(sqlInsertMatriz, drow["existencias"]) + " where codigo=" + agregarParametro(sqlInsertMatriz, drow["codigo"]);
                                sqlInsertMatriz.ExecuteNonQuery();
                            }
                            break;

                        case "TBL_BODEGAPRODUCTO":
                            foreach (DataRow drow in dt.Rows)
                            {
                                sqlInsertMatriz.Parameters.Clear();
                                // Same as the article update, but matched by codigo and idbodega.
                                sqlInsertMatriz.CommandText = "update tbl_bodegaproducto set existencias=" + agregarParametro(sqlInsertMatriz, drow["existencias"]) + " where codigo=" + agregarParametro(sqlInsertMatriz, drow["codigo"]) + " and idbodega=" + agregarParametro(sqlInsertMatriz, drow["idbodega"]);
                                sqlInsertMatriz.ExecuteNonQuery();
                            }
                            break;

                        case "TBL_MAESTROMOVINVENT":
                            foreach (DataRow drow in dt.Rows)
                            {
                                Boolean insertar = true;
                                // The loop checks every entry without stopping at the first match;
                                // any match skips the row. A table with no serie_factura column
                                // throws here and rolls back both sides.
                                foreach (noInsert noI in noInsert)
                                {
                                    if (noI.serie_factura.Equals(drow["serie_factura"].ToString()))
                                    {
                                        insertar = false;
                                    }
                                }
                                if (insertar)
                                {
                                    sqlInsertMatriz.CommandText = "insert into TBL_MAESTROMOVINVENT (";
                                    sqlInsertMatriz.Parameters.Clear();
                                    string campos = "", valores = "";
                                    // The column name and its parameter are appended in the same
                                    // iteration, so the two lists stay aligned. For example,
                                    // columns (a,b,c) give "(a,b,c) values (@p0,@p1,@p2)".
                                    foreach (DataColumn dc in dt.Columns)
                                    {
                                        if (campos.Equals(""))
                                            campos += dc.ColumnName;
                                        else
                                            campos = campos + "," + dc.ColumnName;

                                        if (valores.Equals(""))
                                            valores += agregarParametro(sqlInsertMatriz, drow[dc.ColumnName]);
                                        else
                                            valores = valores + "," + agregarParametro(sqlInsertMatriz, drow[dc.ColumnName]);
                                    }
                                    sqlInsertMatriz.CommandText += campos + ") values (" + valores + ")";
                                    sqlInsertMatriz.ExecuteNonQuery();
                                }
                            }

                            break;

                        case "TBL_MOVINVENT":
                            foreach (DataRow drow in dt.Rows)
                            {
                                Boolean insertar = true;
                                foreach (noInsert noI in noInsert)
                                {
                                    if (noI.serie_factura.Equals(drow["serie_factura"].ToString()))
                                    {
                                        insertar = false;
                                    }
                                }
                                if (insertar)
                                {
                                    sqlInsertMatriz.CommandText = "insert into TBL_MOVINVENT (";
                                    sqlInsertMatriz.Parameters.Clear();
                                    string campos = "", valores = "";
                                    foreach (DataColumn dc in dt.Columns)
                                    {
                                        // NumeroSecuencialMovimiento is left out of the column
                                        // list, so the inserted row takes whatever value the
                                        // target table supplies.
                                        if (!dc.ColumnName.Equals("NumeroSecuencialMovimiento"))
                                        {
                                            if (campos.Equals(""))
                                                campos += dc.ColumnName;
                                            else
                                                campos = campos + "," + dc.ColumnName;

                                            if (valores.Equals(""))
                                                valores += agregarParametro(sqlInsertMatriz, drow[dc.ColumnName]);
                                            else
                                                valores = valores + "," + agregarParametro(sqlInsertMatriz, drow[dc.ColumnName]);
                                        }
                                    }
                                    sqlInsertMatriz.CommandText += campos + ") values (" + valores + ")";
                                    sqlInsertMatriz.ExecuteNonQuery();
                                }
                            }
                            break;
                            
                            
                    }
                }

                // The same four cases as above, applied to dsdestino through the local command and
                // transaction.
                foreach (DataTable dt in dsdestino.Tables)
                {
                    switch (dt.TableName.ToUpper())
                    {

                        case "TBL_ARTICULOS":
                            foreach (DataRow drow in dt.Rows)
                            {
                                sqlInsertLocal.Parameters.Clear();
                                sqlInsertLocal.CommandText = "update tbl_articulos set existencias=" + agregarParametro(sqlInsertLocal, drow["existencias"]) + " where codigo=" + agregarParametro(sqlInsertLocal, drow["codigo"]);
                                sqlInsertLocal.ExecuteNonQuery();
                            }
                            break;

                        case "TBL_BODEGAPRODUCTO":
                            foreach (DataRow drow in dt.Rows)
                            {
                                sqlInsertLocal.Parameters.Clear();
                                sqlInsertLocal.CommandText = "update tbl_bodegaproducto set existencias=" + agregarParametro(sqlInsertLocal, drow["existencias"]) + " where codigo=" + agregarParametro(sqlInsertLocal, drow["codigo"]) + " and idbodega=" + agregarParametro(sqlInsertLocal, drow["idbodega"]);
                                sqlInsertLocal.ExecuteNonQuery();
                            }
                            break;

                        case "TBL_MAESTROMOVINVENT":
                            foreach (DataRow drow in dt.Rows)
                            {
                                Boolean insertar = true;
                                foreach (noInsert noI in noInsert)
                                {
                                    if (noI.serie_factura.Equals(drow["serie_factura"].ToString()))
                                    {
                                        insertar = false;
                                    }
                                }
                                if (insertar)
                                {
                                    sqlInsertLocal.CommandText = "insert into TBL_MAESTROMOVINVENT (";
                                    sqlInsertLocal.Parameters.Clear();
                                    string campos = "", valores = "";
                                    foreach (DataColumn dc in dt.Columns)
                                    {
                                        if (campos.Equals(""))
                                            campos += dc.ColumnName;
                                        else
                                            campos = campos + "," + dc.ColumnName;

                                        if (valores.Equals(""))
                                            valores += agregarParametro(sqlInsertLocal, drow[dc.ColumnName]);
                                        else
                                            valores = valores + "," + agregarParametro(sqlInsertLocal, drow[dc.ColumnName]);
                                    }
                                    sqlInsertLocal.CommandText += campos + ") values (" + valores + ")";
                                    sqlInsertLocal.ExecuteNonQuery();
                                }
                            }

                            break;

                        case "TBL_MOVINVENT":
                            foreach (DataRow drow in dt.Rows)
                            {
                                Boolean insertar = true;
                                foreach (noInsert noI in noInsert)
                                {
                                    if (noI.serie_factura.Equals(drow["serie_factura"].ToString()))
                                    {
                                        insertar = false;
                                    }
                                }
                                if (insertar)
                                {
                                    sqlInsertLocal.CommandText = "insert into TBL_MOVINVENT (";
                                    sqlInsertLocal.Parameters.Clear();
                                    string campos = "", valores = "";
                                    foreach (DataColumn dc in dt.Columns)
                                    {
                                        if (!dc.ColumnName.Equals("NumeroSecuencialMovimiento"))
                                        {
                                            if (campos.Equals(""))
                                                campos += dc.ColumnName;
                                            else
                                                campos = campos + "," + dc.ColumnName;

                                            if (valores.Equals(""))
                                                valores += agregarParametro(sqlInsertLocal, drow[dc.ColumnName]);
                                            else
                                                valores = valores + "," + agregarParametro(sqlInsertLocal, drow[dc.ColumnName]);
                                        }
                                    }
                                    sqlInsertLocal.CommandText += campos + ") values (" + valores + ")";
                                    sqlInsertLocal.ExecuteNonQuery();
                                }
                            }
                            break;

                    }
                }
                // The remote transaction commits first. The two are separate transactions, so if
                // the local commit then fails, the remote changes remain committed.
                transaccionmatriz.Commit(); transaccion.Commit();
                coneccion.Close(); cnMatriz.Close();

                // A new instance gives the lookup its own connection. All active movement types
                // are loaded once and shared by every vertipo call below.
                DataTable dtmovimientos = new ADRecepcion(this.ipserver).sacarMovimientos("");
                    
                String arrayM = "";
                String naturaleza = "";
                // This summary walks every movinvent row, including rows that noInsert kept out of
                // the database.
                foreach (DataTable dt in dsorigen.Tables)
                {
                    switch (dt.TableName.ToUpper())
                    {
                        case "TBL_MOVINVENT":
                            foreach (DataRow drow in dt.Rows)
                            {

                                
                                // An unknown type, or a failed lookup, gives "N.D."; otherwise the
                                // nature value is wrapped, for example "S" becomes "N.S.".
                                naturaleza = vertipo(drow["tipo_mov"].ToString(), dtmovimientos);
                                if (naturaleza == null)
                                    naturaleza = "N.D.";
                                else
                                    naturaleza = "N." + naturaleza + ".";
                                // Each origin row becomes
                                // {codigo_producto,nature,Serie_factura,F,idbodega}, for example
                                // "{100,N.S.,A1,F,2}".
                                if (arrayM.Equals(""))
                                    arrayM = "{" +  drow["codigo_producto"].ToString() + "," + naturaleza + "," + drow["Serie_factura"].ToString() + ",F," + drow["idbodega"] + "}";
                                else
                                    arrayM = arrayM + ",{" + drow["codigo_producto"].ToString() + "," + naturaleza + "," + drow["Serie_factura"].ToString() + ",F," + drow["idbodega"] + "}";
                            }
                            break;
                    }
                }
                    
                String arrayM2 = "";
                foreach (DataTable dt in dsdestino.Tables)
                {
                    switch (dt.TableName.ToUpper())
                    {
                        case "TBL_MOVINVENT":
                            foreach (DataRow drow in dt.Rows)
                            {
                                naturaleza = vertipo(drow["tipo_mov"].ToString(), dtmovimientos);
                                if (naturaleza == null)
                                    naturaleza = "N.D.";
                                else
                                    naturaleza = "N." + naturaleza + ".";
                                // Destination rows use the same format, with M in place of F.
                                if (arrayM2.Equals(""))
                                    arrayM2 = "{" + drow["codigo_producto"].ToString() + "," + naturaleza + "," + drow["Serie_factura"].ToString() + ",M," + drow["idbodega"] + "}";
                                else
                                    arrayM2 = arrayM2 + ",{" + drow["codigo_producto"].ToString() + "," + naturaleza + "," + drow["Serie_factura"].ToString() + ",M," + drow["idbodega"] + "}";
                            }
                            break;
                    }
                }
                
                // For example, one origin row and one destination row give
                // "OK^{{100,N.S.,A1,F,2},{100,N.S.,A1,M,2}}". When neither set has rows, the
                // separator is "|" instead of "^".
                if (!arrayM.Equals("") && !arrayM2.Equals(""))
                {
                    return "OK^" + "{" + arrayM + "," + arrayM2 + "}";
                  
                    
                }
                else if (!arrayM.Equals("") && arrayM2.Equals(""))
                    return "OK^" + "{" + arrayM + "}";
                else if (arrayM.Equals("") && !arrayM2.Equals(""))
                    return "OK^" + "{" + arrayM2 + "}";
                else
                    return "OK|" + "{}";
            }
            
            catch (Exception e)
            {
                // A committed transaction has no connection left and is not rolled back.
                if (transaccionmatriz != null && transaccionmatriz.Connection != null)
                    transaccionmatriz.Rollback();
                // The local transaction always exists here, because it was started before the try.
                if (transaccion.Connection != null)
                    transaccion.Rollback();
                coneccion.Close(); cnMatriz.Close();
                EventLog eventLog = new EventLog();
                if (!EventLog.SourceExists("INCONSISTENCIA"))
                    EventLog.CreateEventSource("INCONSISTENCIA", "Application");
                // Create an EventLog instance and assign its source.
                eventLog.Source = "INCONSISTENCIA";

                // Write a warning entry to the event log.   
                eventLog.WriteEntry("INCONSISTENCIA" + e.Message + " INCONSISTENCIA Funcion Grabar", EventLogEntryType.Warning);
                // Success strings start with "OK". A failure returns the bare exception message.
                return e.Message;
            }
        }

        /// <summary>
        /// Returns the trimmed naturaleza of the first row in dtmovimientos whose tipo_mov equals
        /// tipo. Any failure, including no matching row at Rows[0], is logged as a warning and
        /// returns null, so each unknown type adds one log entry.
        /// </summary>
        private String vertipo(String tipo, DataTable dtmovimientos)
        {
            try
            {
                DataView dv = new DataView(dtmovimientos);
                // Quotes are doubled because the DataView filter expression delimits string
                // literals with single quotes.
                dv.RowFilter = "tipo_mov='" + tipo.Replace("'", "''") + "'";
                DataTable dtmov = dv.ToTable();
                string resp = dtmov.Rows[0]["naturaleza"].ToString().Trim();
                return resp;
            }
            catch (Exception e)
            {
                EventLog eventLog = new EventLog();
                if (!EventLog.SourceExists("INCONSISTENCIA"))
                    EventLog.CreateEventSource("INCONSISTENCIA", "Application");
                // Create an EventLog instance and assign its source.
                eventLog.Source = "INCONSISTENCIA";

                // Write a warning entry to the event log.   
                eventLog.WriteEntry("INCONSISTENCIA" + e.Message + " INCONSISTENCIA Funcion Ver Tipo", EventLogEntryType.Warning);
                return null;
            }
        }

        

    }
}
