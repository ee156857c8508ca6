using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    // kardex.porcesarkardex and KardexProxy against the stand-in: central 127.0.0.1, pharmacy 127.0.0.2.
    [Collection("stand-in")]
    public class KardexTests
    {
        /// <summary>
        /// porcesarkardex as its caller runs it: through the example program, whose configuration is the
        /// kardex settings file (Mono reads a library's settings from the entry program's .config only).
        /// </summary>
        static string Book(string xml)
        {
            // The XML goes through a temporary file because the example program takes its input as
            // a path argument; the file is not deleted afterwards.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, xml);
            string example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.exe");
            using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + example + "\" \"" + file + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
                return process.StandardOutput.ReadToEnd().TrimEnd();
        }

        static string Xml(params string[][] rows)
        {
            // Each row gives only the code, the quantity and the inconsistency type; the server,
            // transfer number, transfer type, warehouses F05 to B01 and user are the same in every
            // row.
            var t = new DataTable("inconsistencia");
            foreach (string c in "ipserver codigo cantidad num_traspaso inconsistencia tipo_traspaso bodega_origen bodega_destino usuario tipo_inconsistencia".Split(' '))
                t.Columns.Add(c);
            foreach (var r in rows) t.Rows.Add("127.0.0.2", r[0], r[1], "5001", "71", "TRB", "F05", "B01", "jperez", r[2]);
            var w = new StringWriter();
            // WriteSchema puts the column definitions into the XML so that a table with no rows
            // still reads back with its columns.
            t.WriteXml(w, XmlWriteMode.WriteSchema);
            return w.ToString();
        }

        // The origin warehouse F05 (office 005) is the pharmacy's; B01 (office 001) the central one's.
        static void Seed()
        {
            StandIn.Clear();
            // Central holds company 002's catalogue with no stock and company 001's with stock;
            // valor_pos is units per box and ppp the cost of one box, so A100 costs 25 / 10 = 2.5
            // per unit.
            StandIn.Sql(StandIn.Central, "INSERT INTO tbl_articulos (compania, codigo, existencias, valor_pos, ppp) VALUES ('002', 'A100', 0, 10, 25), ('002', 'B200', 0, 1, 4.5), ('001', 'A100', 120, 10, 25), ('001', 'B200', 40, 1, 4.5)");
            StandIn.Sql(StandIn.Central, "INSERT INTO tbl_bodegas VALUES ('F05', '001', '01', '005'), ('B01', '001', '01', '001')");
            StandIn.Sql(StandIn.Central, "INSERT INTO tbl_bodegaproducto VALUES ('001', '01', '005', 'F05', 'A100', 30), ('001', '01', '005', 'F05', 'B200', 10), ('001', '01', '001', 'B01', 'A100', 90), ('001', '01', '001', 'B01', 'B200', 30)");
            StandIn.Sql(StandIn.Central, "INSERT INTO EasyContabilidad.dbo.CTCOSTO VALUES ('001', '01', '005', 'CC-005'), ('001', '01', '001', 'CC-001')");
            StandIn.Sql(StandIn.Pharmacy, "INSERT INTO tbl_articulos (compania, codigo, existencias, valor_pos, ppp) VALUES ('001', 'A100', 30, 10, 25), ('001', 'B200', 10, 1, 4.5)");
            StandIn.Sql(StandIn.Pharmacy, "INSERT INTO tbl_bodegaproducto VALUES ('001', '01', '005', 'F05', 'A100', 30), ('001', '01', '005', 'F05', 'B200', 10)");
        }

        static long Count(string server, string table) => Convert.ToInt64(StandIn.Sql(server, "SELECT COUNT(*) FROM " + table));

        static long Stock(string server, string idbodega, string codigo) =>
            Convert.ToInt64(StandIn.Sql(server, "SELECT existencias FROM tbl_bodegaproducto WHERE idbodega = @0 AND codigo = @1", idbodega, codigo));

        [Fact]
        public void BooksSurplusAndShortageOnBothServersOnce()
        {
            Seed();
            string xml = Xml(new[] { "A100", "3", "SOBRANTE" }, new[] { "B200", "2", "FALTANTE" });

            Assert.Equal("OK^{{A100,N.I.,001TINCOBODSOB010051,F,F05},{B200,N.E.,001SINCOBODFAL010051,F,F05}," +
                "{A100,N.I.,001TINCOBODSOB010051,M,F05},{B200,N.E.,001SINCOBODFAL010051,M,F05}," +
                "{A100,N.E.,001SINCOBODSOB010011,M,B01},{B200,N.I.,001TINCOBODFAL010011,M,B01}}", Book(xml));
            Assert.Equal(new long[] { 4, 4, 2, 2 }, new[] { Count(StandIn.Central, "tbl_maestromovinvent"), Count(StandIn.Central, "tbl_movinvent"),
                Count(StandIn.Pharmacy, "tbl_maestromovinvent"), Count(StandIn.Pharmacy, "tbl_movinvent") });
            // A100: 3 boxes of 10 enter F05 and leave B01; B200: 2 units leave F05 and enter B01.
            Assert.Equal(new long[] { 60, 8, 60, 32, 60, 8 }, new[] { Stock(StandIn.Central, "F05", "A100"), Stock(StandIn.Central, "F05", "B200"),
                Stock(StandIn.Central, "B01", "A100"), Stock(StandIn.Central, "B01", "B200"), Stock(StandIn.Pharmacy, "F05", "A100"), Stock(StandIn.Pharmacy, "F05", "B200") });
            // The F05 TRASPASOS master totals 3 boxes × 10 units × 2.5 per unit = 75.
            Assert.Equal(75m, StandIn.Sql(StandIn.Central, "SELECT monto FROM tbl_maestromovinvent WHERE idbodega = 'F05' AND tipo_mov = 'TRASPASOS'"));

            // Running the same XML again still answers OK^ but adds no rows on either server.
            Assert.StartsWith("OK^", Book(xml));
            Assert.Equal(4, Count(StandIn.Central, "tbl_movinvent"));
            Assert.Equal(2, Count(StandIn.Pharmacy, "tbl_maestromovinvent"));
            // A code listed twice with trailing spaces is one article of the catalogue.
            Assert.StartsWith("OK^", Book(Xml(new[] { "A100 ", "1", "SOBRANTE" }, new[] { "A100 ", "1", "SOBRANTE" })));
        }

        [Fact]
        public void AnswersWithoutBooking()
        {
            Seed();
            // A list with only CUADRA rows, or an empty list, answers CONTINUA and books nothing.
            Assert.Equal("CONTINUA", Book(Xml(new[] { "A100", "3", "CUADRA" })));
            Assert.Equal("CONTINUA", Book(Xml()));
            // One unknown code stops the whole list, including the valid A100 row, as the zero
            // count below confirms; an empty file fails in the XML reader with its own message.
            Assert.StartsWith("Error: Existen Códigos de Artículos que no existen", Book(Xml(new[] { "A100", "3", "SOBRANTE" }, new[] { "Z999", "1", "FALTANTE" })));
            Assert.StartsWith("Root element is missing.", Book(""));
            Assert.Equal(0, Count(StandIn.Central, "tbl_movinvent"));
        }
    
        /// <summary>
        /// Shared by the tests below, this proxy always talks to central.
        /// </summary>
        static readonly kardex.KardexProxy Central = new kardex.KardexProxy("127.0.0.1", StandIn.Login.UserID, StandIn.Login.Password);

        /// <summary>A one-article movement of warehouse F05, priced at 0 so that TablasKardex prices it.</summary>
        static DataSet Movement(string tipo, string codigo, int cantidad)
        {
            // Header and detail share compania, sucursal, oficina, tipo_mov, num_mov,
            // serie_factura and tipo_causa, so that the detail line belongs to the header.
            DataTable header = Central.crearCabeceraK(), detail = Central.crearDetalleK();
            DataRow h = header.NewRow(), d = detail.NewRow();
            foreach (DataRow row in new[] { h, d })
            {
                row["compania"] = "001";
                row["sucursal"] = "01";
                row["oficina"] = "005";
                row["tipo_mov"] = tipo;
                row["num_mov"] = 1;
                row["serie_factura"] = "S1";
                row["tipo_causa"] = "INCOBODSOB";
            }
            d["codigo_producto"] = codigo;
            d["secuencial"] = 0;
            d["cantidad"] = cantidad;
            d["precio"] = 0m;
            d["costo_inv"] = 0m;
            header.Rows.Add(h);
            detail.Rows.Add(d);
            return Central.TablasKardex(header, detail, false, "005", "F05", "001", "01", true);
        }

        [Fact]
        public void TablasKardexPricesAndMovesStock()
        {
            StandIn.Clear();
            StandIn.Sql(StandIn.Central, "INSERT INTO tbl_articulos (compania, codigo, existencias, valor_pos, ppp) VALUES ('001', 'A100', 120, 10, 25)");
            StandIn.Sql(StandIn.Central, "INSERT INTO tbl_bodegaproducto VALUES ('001', '01', '005', 'F05', 'A100', 30)");

            // No earlier kardex: cost from ppp / valor_pos; 25 units are 2 boxes and 5 units.
            var ds = Movement("TRASPASOS", "A100", 25);
            DataRow row = ds.Tables["tbl_movinvent"].Rows[0];
            // With no earlier kardex, precio is ppp 25 / valor_pos 10 = 2.5, costo_inv is 25 × 2.5
            // = 62.5, and 25 units split into entero 2 boxes and fraccion 5 units.
            Assert.Equal(new object[] { 2.5m, 62.5m, 62.5m, 25, 2, 5 }, new[] { row["precio"], row["costo_inv"], row["costo_total"], row["cantidad_total"], row["entero"], row["fraccion"] });
            Assert.Equal(62.5m, ds.Tables["tbl_maestromovinvent"].Rows[0]["monto"]);
            // TRASPASOS adds the 25 units to the article's 120 and to the warehouse's 30.
            Assert.Equal(145, ds.Tables["tbl_articulos"].Rows[0]["existencias"]);
            Assert.Equal(55, ds.Tables["tbl_bodegaproducto"].Rows[0]["existencias"]);

            // An earlier kardex: its cost and costo_total are carried on, out of 40 units (4 boxes).
            StandIn.Sql(StandIn.Central, "INSERT INTO tbl_movinvent (compania, sucursal, oficina, tipo_mov, num_mov, codigo_producto, secuencial, fecha_mov, idbodega, serie_factura, tipo_causa, estado, cantidad_total, entero, fraccion, costo_total, costo_unitario) " +
                "VALUES ('001', '01', '005', 'TRASPASOS', 1, 'A100', 0, '2026-03-01', 'F05', 'S0', 'INCOBODSOB', 'ACTIVO', 40, 4, 0, 100, 2)");
            ds = Movement("STRASPASOS", "A100", 15);
            row = ds.Tables["tbl_movinvent"].Rows[0];
            // The price is taken from the earlier costo_unitario 2; the 15 units cost 15 × 2 = 30,
            // which leaves costo_total 100 − 30 = 70 and cantidad_total 40 − 15 = 25, that is 2
            // boxes and 5 units.
            Assert.Equal(new object[] { 2m, 30m, 70m, 25, 2, 5 }, new[] { row["precio"], row["costo_inv"], row["costo_total"], row["cantidad_total"], row["entero"], row["fraccion"] });
            Assert.Equal(30m, ds.Tables["tbl_maestromovinvent"].Rows[0]["monto"]);

            // An unknown tipo_mov gives null, and the next call shows that a valid movement still
            // works after it.
            Assert.Null(Movement("NOEXISTE", "A100", 1));
            Assert.NotNull(Movement("TRASPASOS", "A100", 1));
        }

        [Fact]
        public void ProxyReachesTheServerItNames()
        {
            StandIn.Clear();
            StandIn.Sql(StandIn.Pharmacy, "INSERT INTO tbl_articulos (compania, codigo, existencias, valor_pos, ppp) VALUES ('001', 'P1', 1, 1, 1)");
            StandIn.Sql(StandIn.Pharmacy, "INSERT INTO tbl_maestromovinvent (compania, sucursal, oficina, tipo_mov, num_mov, serie_factura, tipo_causa) VALUES ('001', '01', '005', 'TRASPASOS', 7, 'S1', 'INCOBODSOB')");
            var pharmacy = new kardex.KardexProxy("127.0.0.2", StandIn.Login.UserID, StandIn.Login.Password);

            Assert.Single(pharmacy.sacarArticulos("001", "'P1'").Rows);
            Assert.Empty(Central.sacarArticulos("001", "'P1'").Rows);
            // The pharmacy already has num_mov 7 for this key, so its next number is 8; central
            // has none, so it starts at 1.
            Assert.Equal(8, pharmacy.SacarNumMaestroMovInvent("001", "01", "005", "F05", "TRASPASOS"));
            Assert.Equal(1, Central.SacarNumMaestroMovInvent("001", "01", "005", "F05", "TRASPASOS"));
            Assert.Single(pharmacy.EjecutarSQL("SELECT * FROM tbl_articulos", "tbl_articulos").Rows);
        }
    }
}
