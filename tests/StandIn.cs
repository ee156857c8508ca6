using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn> { }

    /// <summary>
    /// Starts the SQL Server stand-in of stubs/ with the schema on the central (127.0.0.1) and the pharmacy
    /// (127.0.0.2) address, with the user and password of the kardex settings file, for the whole run.
    /// </summary>
    public class StandIn : IDisposable
    {
        public static readonly string Central = ConfigurationManager.ConnectionStrings["kardex.Properties.Settings.EasyGestionEmpresarialConnectionString"].ConnectionString;
        public static readonly SqlConnectionStringBuilder Login = new SqlConnectionStringBuilder(Central);
        public static readonly string Pharmacy = new SqlConnectionStringBuilder(Central) { DataSource = "127.0.0.2" }.ConnectionString;
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        readonly Process process;

        public StandIn()
        {
            // Picks the most recently written build of the server DLL under any configuration
            // folder; First throws if none has been built.
            string dll = Directory.GetFiles(Path.Combine(Root, "stubs", "SqlServerStandIn", "bin"), "SqlServerStandIn.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            string schema = Path.Combine(Root, "ObvoMex", "sql", "EasyGestionEmpresarial.sql");
            // The same schema file is passed for both addresses, so both servers start with
            // identical tables.
            process = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" --user {1} --password {2} 127.0.0.1 \"{3}\" 127.0.0.2 \"{3}\"", dll, Login.UserID, Login.Password, schema))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            string line;
            // Blocks until the process prints "ready"; a null line means its output closed before
            // that, so startup failed.
            while ((line = process.StandardOutput.ReadLine()) != "ready")
                if (line == null) throw new InvalidOperationException("The SQL Server stand-in did not start: is another one listening on port 1433?");
        }

        public void Dispose() => process.Kill();

        /// <summary>
        /// Walks up from the test binaries' folder one parent at a time until it reaches the folder
        /// holding kardex.slnx.
        /// </summary>
        static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "kardex.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar)));

        /// <summary>Empties the tables that the tests fill, on both servers; the schema's catalogue stays.</summary>
        public static void Clear()
        {
            foreach (string server in new[] { Central, Pharmacy })
                foreach (string table in new[] { "tbl_maestromovinvent", "tbl_movinvent", "tbl_articulos", "tbl_bodegaproducto", "tbl_bodegas", "EasyContabilidad.dbo.CTCOSTO" })
                    Sql(server, "DELETE FROM " + table);
        }

        /// <summary>Runs a statement whose values are the parameters @0, @1, ...; returns the first value.</summary>
        public static object Sql(string server, string sql, params object[] values)
        {
            using (var connection = new SqlConnection(server))
            using (var command = new SqlCommand(sql, connection))
            {
                // For example, Sql(Central, "SELECT x FROM t WHERE a = @0 AND b = @1", 5, "A")
                // binds 5 to @0 and "A" to @1.
                for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@" + i, values[i]);
                connection.Open();
                // ExecuteScalar yields the first column of the first row, or null when no row
                // comes back.
                return command.ExecuteScalar();
            }
        }
    }
}
