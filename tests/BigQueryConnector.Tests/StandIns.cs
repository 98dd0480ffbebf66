/*
 * Builds one throwaway environment for the tests. It creates a temporary folder holding a SQLite
 * warehouse seeded from seed.sql, a bucket folder served by StorageServer on a loopback port, and
 * a cache folder. It publishes the port and the warehouse path through environment variables and
 * points the credentials' token_uri at the server. Tests read the folders, Key and Parameters from
 * it. Parallel runs are disabled because these variables and a static connector setting are shared
 * by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BigQueryConnector.Tests
{
    /// <summary>
    /// The demo warehouse and a storage stand-in on a free loopback port, with the settings that
    /// point the connector at them, shared by every test.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public const string Query = "SELECT QUERY SELECT invoice_no, quantity, unit_price FROM `demo-project.500K_retail_demo_data.invoice_line` PROJECT demo-project OPTIONS USE_BIGQUERY_CACHE TRUE";

        private readonly StorageServer server;

        public StandIns()
        {
            // A fresh GUID-named folder for each fixture keeps separate runs from sharing files.
            Folder = Path.Combine(Path.GetTempPath(), "BigQueryConnectorTests_" + Guid.NewGuid().ToString("N"));
            Warehouse = Path.Combine(Folder, "warehouse.db");
            BucketFolder = Path.Combine(Folder, "Storage", "cache_data_bucket");
            CacheFolder = Path.Combine(Folder, "Cache");
            // CreateDirectory also creates the missing Folder and Storage parents that the
            // warehouse file and the server rely on.
            Directory.CreateDirectory(BucketFolder);
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Warehouse))
            {
                connection.Open();
                new SqliteCommand(File.ReadAllText("seed.sql"), connection).ExecuteNonQuery();
            }
            // Binding to port 0 lets the OS pick a free port. The probe is stopped so the port is
            // released for StorageServer to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new StorageServer(port, Path.Combine(Folder, "Storage"));
            server.Start();
            // Both variables are set only after the server is running and the database is seeded.
            Environment.SetEnvironmentVariable("STORAGE_EMULATOR_HOST", "127.0.0.1:" + port);
            Environment.SetEnvironmentVariable("BIGQUERY_WAREHOUSE", Warehouse);
            JObject key = JObject.Parse(File.ReadAllText("demo-project-credentials.json"));
            // Token requests then go to the local server instead of the key's own endpoint.
            key["token_uri"] = server.BaseAddress + "/token";
            Key = key.ToString(Formatting.None);
            // This field is static, so the value stays in effect for every test in the process.
            QvBigQueryConnection.waitTimeFileSlotCheck = 10;
        }

        public string Folder { get; private set; }
        public string Warehouse { get; private set; }
        public string BucketFolder { get; private set; }
        public string CacheFolder { get; private set; }
        public string Key { get; private set; }

        /// <summary>
        /// The demo connection's parameters, as the host hands them over.
        /// </summary>
        public Dictionary<string, string> Parameters()
        {
            // A new dictionary on each call lets a test edit its copy without affecting other
            // tests.
            return new Dictionary<string, string>
            {
                { "cacheDataSet", "cache_dataset" },
                { "cacheBucket", "cache_data_bucket" },
                { "project", "demo-cache" },
                { "userID", "QlikBigQueryConName" },
                { "serverCacheFolderPath", CacheFolder },
                { "qlikFolderConnection", "BigQuery CSV Cache" },
                { "password", Key }
            };
        }

        public void Dispose()
        {
            // The server is stopped before its folder is deleted.
            server.Dispose();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
                // a background download may still be writing there
            }
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
