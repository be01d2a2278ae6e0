/*
 * Holds connection, token, storage and job-schedule settings and persists them as XML in the
 * application base directory. Load fills the shared static Settings from that file and falls back
 * to a default instance if reading fails. Save writes the current instance back through
 * SerializeToXml. The two generic helpers do the XmlSerializer work for both directions.
 */
using RestSharp;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Collections.Concurrent;
using System.Xml.Serialization;

namespace blLib
{
    public class BLSettings
    {
        /// <summary>
        /// Strings start empty rather than null, while the bool flags stay false and the remaining
        /// frequencies stay 0, so a fresh instance has every job switched off.
        /// </summary>
        public BLSettings()
        {
            SqlServer = "";
            SqlDB = "";
            SqlUser = "";
            SqlPassword = "";
            Token = "";
            Token2 = "";
            DownloadPaths = "";
            StorageId = "";
            StorageId2 = "";
            SqlBgFrequency = 0;
            SqlBgQuery = "";
        }
        /// <summary>
        /// Null until Load runs; after Load it is never null, because a failed read still assigns a
        /// new default instance.
        /// </summary>
        public static BLSettings Settings { get; set; }


        public string SqlServer { get; set; }
        public string SqlDB { get; set; }
        public string SqlUser { get; set; }
        public string SqlPassword { get; set; }
        public string DownloadPaths { get; set; }
        public string Token { get; set; }
        public string Token2 { get; set; }
        public string StorageId { get; set; }
        public string StorageId2 { get; set; }

        public bool UpdatePrices { get; set; }
        public int PicesFrequency { get; set; }

        public bool PrepareProductTable { get; set; }
        public int PrepareProductTableFrequency { get; set; }

        public bool UpdateStock { get; set; }
        public int StockFrequency { get; set; }

        public bool GetPackages { get; set; }
        public int PackagesFrequency { get; set; }

        public bool RunSqlBgQuery { get; set; }
        public int SqlBgFrequency { get; set; }
        public string SqlBgQuery { get; set; }



        public void Save()
        {
            // Write failures are swallowed inside SerializeToXml, so Save reports nothing to its
            // caller.
            SerializeToXml(this, AppDomain.CurrentDomain.BaseDirectory + "\\BLsett.xml");
        }

        public static void Load()
        {
            try
            {
                Settings = DeserializeToObject<BLSettings>(AppDomain.CurrentDomain.BaseDirectory + "\\BLsett.xml");
            } catch(Exception ex )
            {
                // A missing or malformed file lands here, and the error goes to the daily text log
                // because the database may not be reachable yet.
                BaseLinkerAPI.WriteToFile("BLSettings Load: " + ex);
                Settings = new BLSettings();
            }
        }

        public static T DeserializeToObject<T>(string filepath) where T : class
        {
            var ser = new XmlSerializer(typeof(T));
            using (var sr = new System.IO.StreamReader(filepath))
            {
                return (T)ser.Deserialize(sr);
            }
        }
        public static void SerializeToXml<T>(T anyobject, string xmlFilePath)
        {
            // The serializer is built from the runtime type, so a derived instance passed as its
            // base T still writes all of its own properties.
            var ser = new XmlSerializer(anyobject.GetType());
            try
            {
                using (var writer = new StreamWriter(xmlFilePath))
                {
                    ser.Serialize(writer, anyobject);
                }
            }
            catch (Exception)
            {
            }

        }
    }

}
