/*
 * Starts the connector process. With at least two arguments it passes the first two to
 * QvBigQueryServer.Run, and any failure goes to the Qlik log and to Dump.txt. With fewer arguments
 * it runs a local harness instead, and flags set in code choose which GoogleHelper or connection
 * path it exercises against credential and Avro files on a local disk. By default the harness
 * builds a QvBigQueryConnection from hand-written parameters and enumerates the rows that a
 * CSV-mode query returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Google.Cloud.BigQuery.V2;
using QlikView.Qvx.QvxLibrary;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Bigquery.v2.Data;
using Google.Cloud.Storage.V1;
using Google.Apis.Storage.v1.Data;

namespace BigQueryConnector
{   internal static class Program
    {   [STAThread]
        static void Main(string[] args)
        {
            // A null array or one with fewer than two entries falls through to the harness branch
            // below.
            if (args != null && args.Length >= 2)
            {
                QlikHelper.QlikLog("Server: " + args[0] + ", " + args[1]);
                try
                {
                    new QvBigQueryServer().Run(args[0], args[1]);
                }
                catch (Exception ex)
                {
                    QlikHelper.QlikLog("Program error " + ex.Message);
                    // Only the exception message is written, and WriteAllText replaces any earlier
                    // Dump.txt, so the file holds just the latest failure, in the working
                    // directory.
                    System.IO.File.WriteAllText("Dump.txt", ex.Message);
                }
            }
            else
            {
            Console.WriteLine("Start App");

            // Only debugServer starts as true, so by default only the last block runs. Each other
            // block runs only after its flag is changed here.
            bool debugServer = true;

            bool debugTestPullAvro = false;
            bool debugTestPullAvroParallell = false;
            bool debugTestGooleCred = false;
            bool debugDownloadPartition = false;
            bool debugTestClientCred = false;
            bool debugDoNotDeploy = false;
            // The license check runs only when this flag is set. ExtractQuery checks the license
            // on its own before each statement, but the harness below calls ExecuteExtractQuery
            // directly and so skips that check.
            if (debugDoNotDeploy == true)
            {
                QlikHelper.VerifyLicense("License.lef", "BigQuery");
            }

            if (debugDownloadPartition == true)
            {
                // Lists the projects visible to the credential file in the working directory and
                // prints the id and name of each one.
                List<GoogleHelper.GoogleItem> googleItems = GoogleHelper.GetProjects(GoogleHelper.GetCredentialFromPath("demo-project-credentials.json"), "");
                foreach(GoogleHelper.GoogleItem googleItem in googleItems)
                {
                    Console.WriteLine($"Project {googleItem.Id} {googleItem.Name}");
                }
              
            }

            if (debugTestGooleCred == true)
            {
               // Runs both cleanup routines with 500 in the argument position where
               // HandleHousekeeping passes deletePolicyInHours, then waits five seconds before the
               // next block.
               GoogleHelper.CleanCacheBucket(GoogleHelper.GetCredentialFromPath(@"C:\Users\developer\Source\BigQueryConnector\BigQueryConnector\demo-project-credentials.json"), "cache_data_bucket", "Qlik", "QlikBigQueryConAzure", 500);
               GoogleHelper.CleanLocalCache(@"C:\Users\developer\Documents\BigQuery Test Data", 500);
                System.Threading.Thread.Sleep(5000);
            }

            if (debugTestClientCred == true)
            {
                // TestCredentials takes the JSON text rather than a path. The two calls check two
                // credential files against the same project, dataset and bucket, so their results
                // can be compared.
                QvBigQueryServer.VerifyCredentialsResult result =  GoogleHelper.TestCredentials(System.IO.File.ReadAllText(@"C:\Users\developer\Projects\Big Query Connector\Google\demo-project-credentials.json"), "demo-cache", "cache_dataset", "cache_data_bucket");
                Console.WriteLine($"Test credentials result {result}");
                QvBigQueryServer.VerifyCredentialsResult result2 = GoogleHelper.TestCredentials(System.IO.File.ReadAllText(@"C:\Users\developer\Projects\Big Query Connector\Google\demo-project-minimum-user.json"), "demo-cache", "cache_dataset", "cache_data_bucket");
                Console.WriteLine($"Test credentials result {result2}");
            }

            if(debugTestPullAvroParallell == true)
            {
            // Six part files of one export are read, with 2 in the position where
            // GetDataFromCloudStorage passes maxTasks to the bucket-based variant.
            IEnumerable<QvxDataRow> dataRows =  GoogleHelper.HandleAvroFileParallel(new string[] { @"C:\Users\developer\Documents\BigQuery Test Data\Qlik_QlikBigQueryConName_20190621_110703_6b8e3271402f601f7b146ccab6601bb89d38c13c734df1f36c43a97fc2ee78f9000000000000.avro", @"C:\Users\developer\Documents\BigQuery Test Data\Qlik_QlikBigQueryConName_20190621_110703_6b8e3271402f601f7b146ccab6601bb89d38c13c734df1f36c43a97fc2ee78f9000000000001.avro", @"C:\Users\developer\Documents\BigQuery Test Data\Qlik_QlikBigQueryConName_20190621_110703_6b8e3271402f601f7b146ccab6601bb89d38c13c734df1f36c43a97fc2ee78f9000000000002.avro", @"C:\Users\developer\Documents\BigQuery Test Data\Qlik_QlikBigQueryConName_20190621_110703_6b8e3271402f601f7b146ccab6601bb89d38c13c734df1f36c43a97fc2ee78f9000000000003.avro", @"C:\Users\developer\Documents\BigQuery Test Data\Qlik_QlikBigQueryConName_20190621_110703_6b8e3271402f601f7b146ccab6601bb89d38c13c734df1f36c43a97fc2ee78f9000000000004.avro", @"C:\Users\developer\Documents\BigQuery Test Data\Qlik_QlikBigQueryConName_20190621_110703_6b8e3271402f601f7b146ccab6601bb89d38c13c734df1f36c43a97fc2ee78f9000000000005.avro" }, 2);
                int countRows = 0;
                // The rows are enumerated only to drive the read. The count is neither printed nor
                // used.
                foreach (var dataRow in dataRows)
                {
                    countRows++;
                }
            }

            if(debugTestPullAvro == true)
            {
                IEnumerable<QvxDataRow> dataRows = GoogleHelper.HandleAvroFile(@"C:\Users\developer\Projects\Big Query Connector\Test Data\Reference\basic_fieldtypes.avro");
                int countRows = 0;
                foreach (var dataRow in dataRows)
                {
                    countRows++;
                }
            }

            if (debugServer == true)
            {
            QvBigQueryServer qvBigQueryServer = new QvBigQueryServer();
            
            string googleAPICredentialJson = System.IO.File.ReadAllText(@"C:\Users\developer\Source\BigQueryConnector\BigQueryConnector\demo-project-credentials.json");

            // This enum value decides the CSV path. The connectorMode entry in the dictionary is
            // read only by ExtractQuery, which this harness does not call.
            QvBigQueryConnection.ConnectorMode connectorMode = QvBigQueryConnection.ConnectorMode.CSV;
            QvBigQueryConnection qvxConnection = new QvBigQueryConnection()
            {
                MParameters = new Dictionary<string, string>
                {
                    {"cacheDataSet","cache_dataset"},
                    {"cacheBucket","cache_data_bucket"},
                    {"project","demo-cache"},
                    {"userID","QlikBigQueryConName"},
                    {"connectorMode","csvLoader" },
                    {"serverCacheFolderPath","C:\\Users\\developer\\Documents\\BigQuery Test Data\\" },
                    {"qlikFolderConnection","BigQuery CSV Cache" },

                    {"password",googleAPICredentialJson},
                    {"deletePolicyInhours","1" },
                    {"bucketCleanup","90" },
                    {"localCleanup","90" }
                }
            };
            // ExecuteExtractQuery reads the SQL, the PROJECT value and the OPTIONS from this
            // single string, through GetGoogleQueryFromQlikQuery, GetProjectIdFromQuery and
            // GetOptionsFromQuery.
            string qlikQuery = @"SELECT   QUERY    SELECT      invoice_no,       stock_code,       description,       quantity,       unit_price    FROM `demo-project.500K_retail_demo_data.invoice_line`  PROJECT demo-project  OPTIONS    USE_BIGQUERY_CACHE TRUE,    PROCESSING_LOCATION AUTO; ";

            // In CSV mode the returned table holds one metadata row per exported file, and a
            // background download is started. The loop below therefore counts files, not data
            // records.
            QvxTable qvxtable =  qvxConnection.ExecuteExtractQuery(qlikQuery, null, connectorMode);
            int counter = 0;
            var dataRows = qvxtable.GetRows();
            foreach (QvxDataRow row in dataRows) 
            {
                counter++;
            }
            Console.WriteLine($"Records {counter} loaded");
            }
            }
        }
        
    }
}
