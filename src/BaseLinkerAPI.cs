/*
 * Keeps connection details, tokens and state numbers in static fields and wraps one shared
 * SqlConnection used for sync bookkeeping, background queries and database logging. LoadSettings
 * copies values from BLSettings into these fields, and Init then opens the connection. Later calls
 * go through DbConnect, which closes and reopens conn each time. StartSync and StopSycn record the
 * start and end of a sync run, AddLog writes rows to a log table, and WriteToFile appends to a
 * per-day text file.
 */
using RestSharp;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Data;
namespace blLib
{
    public class BaseLinkerAPI
    {
        //Secrets
        public static string token = "YOUR_BASELINKER_TOKEN";
        public static string token2 = "";
        public static string server = "https://api.baselinker.com/connector.php";

        //Magazyny
        public static string storageId = "bl_1";
        public static string storageId2 = "bl_1";


        //SQL Connection
        public static string SqlServer = "";
        public static string SqlDb = "";
        public static string SqlUser = "";
        public static string SqlPassword = "";

        /// <summary>
        /// Shared by every method here; each DbConnect replaces it, so a command built on an
        /// earlier instance finds its connection closed.
        /// </summary>
        public static SqlConnection conn;

        public static int ToImportState = 0;
        public static int OkState = 0;
        public static int ErrorState = 0;
        public static int ErrorLackStockState = 0;
        public static int ErrorLackProductState = 0;
        public static int CancelState = 0;


        public static int ToImportState2 = 0;
        public static int OkState2 = 0;
        public static int ErrorState2 = 0;
        public static int ErrorLackStockState2 = 0;
        public static int ErrorLackProductState2 = 0;
        public static int CancelState2 = 0;


        public static int[] JurnalEventTypes = new int[] { 2, 4, 9, 10, 18 };

        public static int last_log_id = 137213567;

        public static bool isInit = false;

        public static string DownloadPaths = "";
        /// <summary>
        /// Cleared at the start of makebgQuery and set by a failed open or a failed query, so empty
        /// afterwards means neither failed.
        /// </summary>
        public static string LastException = "";

        public static bool DbConnect()
        {
            return PolaczSql(SqlServer, SqlDb, SqlUser, SqlPassword);
        }

        public static void LoadSettings()
        {
            // Load runs first because it guarantees Settings is non-null, so the copies below
            // cannot hit a null reference.
            BLSettings.Load();
            SqlServer = BLSettings.Settings.SqlServer;
            SqlDb = BLSettings.Settings.SqlDB;
            SqlUser = BLSettings.Settings.SqlUser;
            SqlPassword = BLSettings.Settings.SqlPassword;
            DownloadPaths = BLSettings.Settings.DownloadPaths;
            token = BLSettings.Settings.Token;
            token2 = BLSettings.Settings.Token2;
            storageId = BLSettings.Settings.StorageId;
        }

        public static bool Init(bool useSettings)
        {
            if (useSettings)
            {
                LoadSettings();
            }
            bool connected = DbConnect();
            if (!connected)
                connected = DbConnect();

            isInit = connected;
            return isInit;
        }

        public static void makebgQuery(string query)
        {
            LastException = "";
            bool connected = DbConnect();
            if (!connected)
                DbConnect();

            // If both connection attempts failed, this command runs on a closed connection, and
            // the resulting exception is logged and stored below.
            SqlCommand cmd = new SqlCommand(query, conn);
            // 900 seconds, i.e. fifteen minutes, instead of the 30-second SqlCommand default.
            cmd.CommandTimeout = 900;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // AddLog reconnects first, which closes and replaces conn.
                AddLog("MakebgQuery", ex.ToString());
                LastException = ex.ToString();
            }
        }
        //Otwarcie lub sprawdzenie polaczenia z baza danych
        public static bool PolaczSql(string Server, string database, string user, string password)
        {
            bool connected = false;
            // An open connection is closed before the field is overwritten, so at most one is held
            // at a time.
            if (conn != null)
                if (conn.State != ConnectionState.Closed)
                    conn.Close();
            conn = PolaczRemoteSqlDb(Server, database, user, password);
            // PolaczRemoteSqlDb can return a closed, non-null connection when Open fails, hence
            // the State check.
            if (conn != null)
                if (conn.State == ConnectionState.Open)
                    connected = true;
            return connected;
        }

        public static SqlConnection PolaczRemoteSqlDb(string Server, string database, string user, string password)
        {
            string connectionString = "Data Source=" + Server + ";Initial Catalog=" + database + ";User Id = " + user + "; Password = " + password;
            SqlConnection connection = null;
            try
            {
                connection = new SqlConnection(connectionString);
                connection.Open();
            }
            catch (Exception ex)
            {
                // The connection object is still returned, unopened; it is null only if the
                // constructor itself threw.
                LastException = ex.ToString();
            }
            return connection;
        }


        public static int StartSync(string type)
        {
            if (DbConnect())
            {
                // The stored procedure's first column of the first row is taken as the new sync
                // ID.
                string query = "[dbo].[bl_SyncStart] @Type;";
                int SyncId = 0;
                SqlCommand cmd = new SqlCommand(query, conn);
                cmd.Parameters.Add(new SqlParameter("@Type", (object)type ?? DBNull.Value));
                try
                {
                    object result = cmd.ExecuteScalar();
                    // A result of 42 gives SyncId 42, a non-numeric value gives 0, and a null
                    // result throws on ToString and ends as -3.
                    int.TryParse(result.ToString(), out SyncId);
                }
                catch (Exception)
                {
                    SyncId = -3;
                }
                return SyncId;
            }
            else
                return -2;
        }


        public static void StopSycn(int SyncId)
        {
            // Runs on conn as it stands, without reconnecting, and sets Stop from the database
            // server's clock; any error is ignored.
            string query = " update dbo.blSync set Status=2, [Stop]=CURRENT_TIMESTAMP where Id =" + SyncId;
            SqlCommand cmd = new SqlCommand(query, conn);
            try
            {
                cmd.ExecuteScalar();
            }
            catch (Exception)
            {
            }
        }

        public static void AddLog(string category, string text)
        {
            // When the connection cannot be opened, the message is dropped without any trace.
            if (DbConnect())
            {
                string query = "INSERT INTO [dbo].[blLogs] ([Category],[Description],[TS])  VALUES(@Category, @Description, CURRENT_TIMESTAMP)";
                SqlCommand cmd = new SqlCommand(query, conn);
                SqlParameter paramCategory = new SqlParameter("@Category", category);
                cmd.Parameters.Add(paramCategory);

                SqlParameter paramText = new SqlParameter("@Description", text);
                cmd.Parameters.Add(paramText);
                try
                {
                    cmd.ExecuteScalar();
                }
                catch (Exception)
                {
                }
            }
        }

        public static void WriteToFile(string Message)
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\Logs";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // One file per day; slashes in the culture's short date become underscores, while
            // other separators such as dots stay as they are.
            string filepath = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt";
            // The first message of the day creates the file, and later ones append to it.
            if (!File.Exists(filepath))
            {
                // Create a file to write to.
                using (StreamWriter sw = File.CreateText(filepath))
                {
                    sw.WriteLine(Message);
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(filepath))
                {
                    sw.WriteLine(Message);
                }
            }
        }
    }
}
