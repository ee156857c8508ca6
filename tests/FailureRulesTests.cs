/*
 * Checks that ADRecepcion reports failure by value and not by exception when its server cannot be
 * reached: a query gives null, the sequence and number lookups give -1, and each malformed article
 * list tried gives an empty tbl_articulos with no columns.
 */
using ObvoMex;
using Xunit;

namespace Tests
{
    // ADRecepcion's failure rules: nothing listens on this loopback address, so every query fails.
    public class FailureRulesTests
    {
        /// <summary>
        /// Connect Timeout is in seconds, so each failed attempt to connect ends after about two
        /// seconds.
        /// </summary>
        readonly ADRecepcion ad = new ADRecepcion("Data Source=127.0.0.9;Initial Catalog=EasyGestionEmpresarial;User ID=sa;Password=x;Connect Timeout=2");

        [Fact]
        public void QueriesAndNumbersFailSoftly()
        {
            Assert.Null(ad.ejecutarSql("SELECT 1", "t"));
            Assert.Equal(-1, ad.SacarSecuenciaMovInvent("002", "01", "001", "B1"));
            Assert.Equal(-1, ad.SacarNumMaestroMovInvent("002", "01", "001", "B1", "TRASPASOS"));
        }

        [Theory]
        [InlineData("'A1")]
        [InlineData("12,5x")]
        public void MalformedListGivesTheEmptyTable(string lista)
        {
            var dt = ad.sacarArticulos("002", lista);
            Assert.Equal("tbl_articulos", dt.TableName);
            Assert.Empty(dt.Columns);
        }
    }
}
