/*
 * Two stub processes, one for SQL Server and one for BaseLinker, serve a fresh database file and
 * sample replies. The library is pointed at them by writing BLsett.xml, calling Init(true) and
 * then setting BaseLinkerAPI.server. Through StandInsCollection, xUnit creates one instance per
 * test run for the collection, and Dispose kills both processes and deletes the database file.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace blLib.Tests
{
    /// <summary>
    /// Starts the SQL Server and BaseLinker stand-ins on free ports with a fresh database, writes
    /// BLsett.xml for them and initializes the library from it.
    /// </summary>
    public class StandIns : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Labels = Path.Combine(Path.GetTempPath(), "blLib-labels-" + Guid.NewGuid().ToString("N"));
        private readonly string database = Path.Combine(Path.GetTempPath(), "blLib-" + Guid.NewGuid().ToString("N") + ".db");
        /// <summary>
        /// Both processes are started by the constructor and killed by Dispose.
        /// </summary>
        private readonly Process sql, api;

        public StandIns()
        {
            int sqlPort = FreePort(), apiPort = FreePort();
            // The SQL stub receives its port, the database file, the login and password, a schema
            // script and a seed script, and runs the two scripts in that order.
            sql = Start("SqlServer", sqlPort + " " + database + " bl secret " + Root + "/sql/blLib.sql " + Root + "/example/seed.sql");
            api = Start("BaseLinker", apiPort + " " + Root + "/stubs/BaseLinker/sample.json");
            new BLSettings { SqlServer = "127.0.0.1," + sqlPort, SqlDB = "bl", SqlUser = "bl", SqlPassword = "secret", Token = "token-one", Token2 = "token-two", DownloadPaths = Labels, StorageId = "bl_1" }.Save();
            // If Init fails, its LastException becomes the assertion message.
            Assert.True(BaseLinkerAPI.Init(true), BaseLinkerAPI.LastException);
            BaseLinkerAPI.server = "http://127.0.0.1:" + apiPort + "/connector.php";
        }

        public static object Scalar(string query)
        {
            // Each query opens its own connection and disposes it afterwards, so checks don't
            // touch BaseLinkerAPI.conn.
            using (SqlConnection conn = BaseLinkerAPI.PolaczRemoteSqlDb(BaseLinkerAPI.SqlServer, BaseLinkerAPI.SqlDb, BaseLinkerAPI.SqlUser, BaseLinkerAPI.SqlPassword))
                return new SqlCommand(query, conn).ExecuteScalar();
        }

        public static int Count(string query)
        {
            return Convert.ToInt32(Scalar(query));
        }

        internal static Process Start(string name, string arguments)
        {
            string dll = Root + "/stubs/" + name + "/bin/Debug/net10.0/" + name + ".dll";
            // The stub DLL is launched through dotnet from its Debug build output, with standard
            // output redirected so readiness can be read.
            Process process = Process.Start(new ProcessStartInfo("dotnet", dll + " " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the stub writes its first line. A line containing "listening"
            // counts as ready, and anything else, including end of stream, fails the start.
            string line = process.StandardOutput.ReadLine();
            Assert.True(line != null && line.Contains("listening"), name + " did not start: " + line);
            return process;
        }

        internal static int FreePort()
        {
            // Port 0 lets the system pick an unused loopback port, which is read back and released
            // for the caller.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // The search walks up from the test binaries until it reaches the folder that holds
            // blLib.slnx. Every path under stubs, sql and example is built from that folder.
            while (!File.Exists(Path.Combine(dir.FullName, "blLib.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            sql.Kill();
            api.Kill();
            // The database file is deleted after the SQL stub is killed.
            File.Delete(database);
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
