/*
 * Checks ADRecepcion's lookup and numbering queries against the database behind StandIn.Central,
 * each test writing its own rows with StandIn.Sql and then asserting on the returned DataTables or
 * numbers. Column turns one result column into strings so that both the values and their row order
 * can be compared exactly, and Movement writes a tbl_movinvent row. Tests that start with
 * StandIn.Clear rely on the state it leaves. Causes and MovementTypes instead delete their rows
 * and then insert them again, so repeated runs don't insert duplicates.
 */
using System;
using System.Data;
using System.Linq;
using ObvoMex;
using Xunit;

namespace Tests
{
    // ADRecepcion's lookups against the stand-in, each seeding its own rows.
    [Collection("stand-in")]
    public class LookupTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each fact, so each test gets its own ADRecepcion.
        /// </summary>
        readonly ADRecepcion ad = new ADRecepcion(StandIn.Central);

        /// <summary>
        /// ToString keeps the row order and renders numbers as text, so existencias 6 compares as
        /// "6".
        /// </summary>
        static string[] Column(DataTable dt, string column) => dt.Rows.Cast<DataRow>().Select(r => r[column].ToString()).ToArray();

        /// <summary>
        /// Only the code, date, status and warehouse vary; num_mov is always 1 and secuencial
        /// always 0, and the default warehouse is F05.
        /// </summary>
        static void Movement(string codigo, string fecha, string estado, string idbodega = "F05")
        {
            StandIn.Sql(StandIn.Central, "INSERT INTO tbl_movinvent (compania, sucursal, oficina, tipo_mov, num_mov, codigo_producto, secuencial, fecha_mov, idbodega, serie_factura, tipo_causa, estado) " +
                "VALUES ('001', '01', '005', 'TRASPASOS', 1, @0, 0, @1, @2, 'S1', 'INCOBODSOB', @3)", codigo, DateTime.Parse(fecha), idbodega, estado);
        }

        [Fact]
        public void Causes()
        {
            // INCOVIEJA is INACTIVO, so the all-empty lookup counts it (3 rows) while the filtered
            // and per-type lookups skip it.
            StandIn.Sql(StandIn.Central, "DELETE FROM tbl_tipocausa WHERE TIPO_CAUSA = 'INCOVIEJA'");
            StandIn.Sql(StandIn.Central, "DELETE FROM tbl_tipomovcausa WHERE TIPO_CAUSA = 'INCOVIEJA'");
            StandIn.Sql(StandIn.Central, "INSERT INTO tbl_tipocausa VALUES ('INCOVIEJA', 'INCONSISTENCIA VIEJA', 'VIE', 'INACTIVO')");
            StandIn.Sql(StandIn.Central, "INSERT INTO tbl_tipomovcausa VALUES ('TRASPASOS', 'INCOVIEJA')");

            Assert.Equal(new[] { "INCOBODFAL", "INCOBODSOB" }, Column(ad.sacarcausas("", "INCONSISTENCIA BODEGA", ""), "TIPO_CAUSA"));
            Assert.Equal(new[] { "INCOBODSOB" }, Column(ad.sacarcausas("INCOBODSOB", "", ""), "TIPO_CAUSA"));
            // The third argument matches the 'FAL' value stored with INCOBODFAL.
            Assert.Equal(new[] { "INCOBODFAL" }, Column(ad.sacarcausas("", "", "FAL"), "TIPO_CAUSA"));
            Assert.Equal(3, ad.sacarcausas("", "", "").Rows.Count);
            // By movement type: ACTIVO causes only; with no type, one row per link.
            Assert.Equal(new[] { "INCOBODFAL", "INCOBODSOB" }, Column(ad.sacarcausas("TRASPASOS"), "TIPO_CAUSA"));
            Assert.Equal(4, ad.sacarcausas("").Rows.Count);
        }

        [Fact]
        public void MovementTypes()
        {
            StandIn.Sql(StandIn.Central, "DELETE FROM tbl_tipomov WHERE TIPO_MOV = 'AJUSVIEJO'");
            // AJUSVIEJO is INACTIVO: the two-argument lookup still returns it, listed first, but
            // the one-argument lookup leaves it out even when asked for it by code.
            StandIn.Sql(StandIn.Central, "INSERT INTO tbl_tipomov VALUES ('AJUSVIEJO', 'AJUSTE VIEJO', 'INACTIVO', 'I', 'S', 'M')");

            Assert.Equal(new[] { "AJUSVIEJO", "TRASPASOS", "STRASPASOS" }, Column(ad.sacarMovimientos("", ""), "TIPO_MOV"));
            Assert.Equal(new[] { "AJUSVIEJO" }, Column(ad.sacarMovimientos("AJUSVIEJO", ""), "TIPO_MOV"));
            Assert.Equal(new[] { "STRASPASOS" }, Column(ad.sacarMovimientos("", "SALIDA"), "TIPO_MOV"));
            Assert.Equal(new[] { "TRASPASOS", "STRASPASOS" }, Column(ad.sacarMovimientos(""), "TIPO_MOV"));
            Assert.Empty(ad.sacarMovimientos("AJUSVIEJO").Rows);
        }

        [Fact]
        public void ArticlesAndWarehouseStockByCodeList()
        {
            StandIn.Clear();
            // A1 exists under both company 002 and 001, and only the 002 row may come back.
            StandIn.Sql(StandIn.Central, "INSERT INTO tbl_articulos (compania, codigo, existencias, valor_pos, ppp) VALUES ('002', 'A1', 5, 10, 2.5), ('002', '15', 1, 1, 1), ('002', 'C3', 0, 1, 1), ('001', 'A1', 7, 10, 2.5)");
            StandIn.Sql(StandIn.Central, "INSERT INTO tbl_bodegaproducto VALUES ('001', '01', '005', 'F05', 'A1', 4), ('001', '01', '005', 'F05', 'B2', 6), ('001', '01', '001', 'B01', 'A1', 9)");

            // The code list is passed as raw list text, and the unquoted 15 is expected to match
            // '15'.
            Assert.Equal(new[] { "A1", "15" }, Column(ad.sacarArticulos("002", "'A1', 15"), "codigo"));
            // An empty quoted code returns every product in F05; the A1 row in B01 is left out by
            // office and warehouse.
            Assert.Equal(new[] { "A1", "B2" }, Column(ad.sacarBodegaProducto("001", "01", "005", "F05", "''"), "codigo"));
            Assert.Equal(new[] { "6" }, Column(ad.sacarBodegaProducto("001", "01", "005", "F05", "'B2'"), "existencias"));
            // An unterminated quote is expected to give an empty table rather than an exception.
            Assert.Empty(ad.sacarBodegaProducto("001", "01", "005", "F05", "'B2").Rows);
        }

        [Fact]
        public void LatestActiveMovementPerArticle()
        {
            StandIn.Clear();
            // For A1 the 03-09 row is ANULADO, so 03-05 is the latest active row; B2's 03-20 row
            // is in B01, which leaves 03-02.
            Movement("A1", "2026-03-01", "ACTIVO");
            Movement("A1", "2026-03-05", "ACTIVO");
            Movement("A1", "2026-03-09", "ANULADO");
            Movement("B2", "2026-03-02", "ACTIVO");
            Movement("B2", "2026-03-20", "ACTIVO", "B01");

            var kardex = ad.SacarKardexArt("'A1','B2'", "005", "F05", "001", "01");
            // B2 (03-02) comes before A1 (03-05), which matches ascending fecha_mov.
            Assert.Equal(new[] { "B2", "A1" }, Column(kardex, "codigo_producto"));
            Assert.Equal(new DateTime(2026, 3, 5), kardex.Rows[1]["fecha_mov"]);
        }

        [Fact]
        public void NextNumbers()
        {
            StandIn.Clear();
            Assert.Equal(1, ad.SacarSecuenciaMovInvent("001", "01", "005", "F05"));
            Assert.Equal(1, ad.SacarNumMaestroMovInvent("001", "01", "005", "F05", "TRASPASOS"));

            Movement("A1", "2026-03-01", "ACTIVO");
            // The next sequence number is this maximum plus one.
            long last = Convert.ToInt64(StandIn.Sql(StandIn.Central, "SELECT MAX(NumeroSecuencialMovimiento) FROM tbl_movinvent"));
            StandIn.Sql(StandIn.Central, "INSERT INTO tbl_maestromovinvent (compania, sucursal, oficina, tipo_mov, num_mov, serie_factura, tipo_causa) VALUES ('001', '01', '005', 'TRASPASOS', 57, 'S1', 'INCOBODSOB')");
            Assert.Equal(last + 1, ad.SacarSecuenciaMovInvent("001", "01", "005", "F05"));
            // The header with num_mov 57 is stored without a warehouse, so asking for B01 still
            // gives 58.
            Assert.Equal(58, ad.SacarNumMaestroMovInvent("001", "01", "005", "B01", "TRASPASOS"));
            // Numbers are counted per movement type, so STRASPASOS still starts at 1.
            Assert.Equal(1, ad.SacarNumMaestroMovInvent("001", "01", "005", "F05", "STRASPASOS"));
        }

        [Fact]
        public void EmptyTemplatesAndQueries()
        {
            // Both templates are empty tables that carry only the schema.
            var header = ad.maestroMovInvent();
            var detail = ad.movInvent();
            Assert.Empty(header.Rows);
            Assert.Contains("serie_factura", header.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Empty(detail.Rows);
            Assert.Equal(typeof(decimal), detail.Columns["costo_total"].DataType);

            // A failing query returns null instead of throwing.
            Assert.Null(ad.ejecutarSql("SELECT nada FROM tbl_que_no_existe", "x"));
            Assert.Equal(2, ad.ejecutarSql("SELECT * FROM tbl_tipomov WHERE ESTADO = 'ACTIVO'", "tbl_tipomov").Rows.Count);
        }
    }
}
