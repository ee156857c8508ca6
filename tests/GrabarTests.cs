using System;
using System.Collections.Generic;
using System.Data;
using ObvoMex;
using Xunit;

namespace Tests
{
    // ADRecepcion.grabar: dsorigen goes to the server it names (here the pharmacy), dsdestino to its own.
    [Collection("stand-in")]
    public class GrabarTests
    {
        readonly ADRecepcion ad = new ADRecepcion(StandIn.Central);

        DataSet Movements(string tipo, string serie, string idbodega)
        {
            // movInvent supplies an empty table of the right shape, and the row added here is then
            // filled in by column name, so a key missing from the table makes this loop throw.
            DataTable dt = ad.movInvent();
            dt.Rows.Add(dt.NewRow());
            foreach (var value in new Dictionary<string, object> { { "compania", "001" }, { "sucursal", "01" }, { "oficina", "005" }, { "tipo_mov", tipo }, { "num_mov", 1 },
                { "codigo_producto", "P1" }, { "secuencial", 0 }, { "serie_factura", serie }, { "tipo_causa", "INCOBODSOB" }, { "idbodega", idbodega }, { "estado", "ACTIVO" } })
                dt.Rows[0][value.Key] = value.Value;
            var ds = new DataSet();
            ds.Tables.Add(dt);
            return ds;
        }

        string Grabar(DataSet origen, DataSet destino, params string[] noInsert) =>
            ad.grabar(origen, destino, "127.0.0.2", StandIn.Login.UserID, StandIn.Login.Password, new List<string>(noInsert).ConvertAll(s => new noInsert { serie_factura = s }));

        static long Count(string server, string serie) => Convert.ToInt64(StandIn.Sql(server, "SELECT COUNT(*) FROM tbl_movinvent WHERE serie_factura = @0", serie));

        [Fact]
        public void SavesBothSidesAndSummarises()
        {
            StandIn.Clear();
            // Each summary entry shows the product, the flag, the series, F for the origin side or
            // M for the destination side, and the warehouse; the counts below show S1 only on the
            // pharmacy and S2 only on central.
            Assert.Equal("OK^{{P1,N.I.,S1,F,F05},{P1,N.D.,S2,M,B01}}", Grabar(Movements("TRASPASOS", "S1", "F05"), Movements("OTRO", "S2", "B01")));
            Assert.Equal(new long[] { 1, 0, 1, 0 }, new[] { Count(StandIn.Pharmacy, "S1"), Count(StandIn.Pharmacy, "S2"), Count(StandIn.Central, "S2"), Count(StandIn.Central, "S1") });
            // With no tables on either side the answer is OK|{}, with | where the other answers
            // have ^.
            Assert.Equal("OK|{}", Grabar(new DataSet(), new DataSet()));
        }

        [Fact]
        public void SkipsNoInsertSeries()
        {
            StandIn.Clear();
            // Series S3 and S4 are listed in the summary but the count below shows neither was
            // stored, and the flag follows tipo_mov: STRASPASOS gives N.E., TRASPASOS gives N.I.,
            // as in the first test.
            Assert.Equal("OK^{{P1,N.E.,S3,F,F05},{P1,N.I.,S4,M,B01}}", Grabar(Movements("STRASPASOS", "S3", "F05"), Movements("TRASPASOS", "S4", "B01"), "S3", "S4"));
            Assert.Equal(0, Count(StandIn.Pharmacy, "S3") + Count(StandIn.Central, "S4"));
        }

        [Fact]
        public void FailureOnOneSideRollsBackBoth()
        {
            StandIn.Clear();
            DataSet destino = Movements("TRASPASOS", "S6", "B01");
            // A column that tbl_movinvent lacks makes the destination insert fail, and the answer
            // is then the error message naming that column.
            destino.Tables[0].Columns.Add("columna_que_no_existe");

            string answer = Grabar(Movements("TRASPASOS", "S5", "F05"), destino);
            Assert.DoesNotContain("OK", answer);
            Assert.Contains("columna_que_no_existe", answer);
            // Neither S5 nor S6 remains, although the origin rows themselves were valid; saving
            // the same origin again with an empty destination then succeeds with a single entry.
            Assert.Equal(0, Count(StandIn.Pharmacy, "S5") + Count(StandIn.Central, "S6"));
            Assert.Equal("OK^{{P1,N.I.,S5,F,F05}}", Grabar(Movements("TRASPASOS", "S5", "F05"), new DataSet()));

            // Saved without idbodega, the summary fails after both commits: the answer is the message.
            DataSet sinBodega = Movements("TRASPASOS", "S7", "F05");
            sinBodega.Tables[0].Columns.Remove("idbodega");
            Assert.Contains("idbodega", Grabar(sinBodega, new DataSet()));
        }
    }
}
