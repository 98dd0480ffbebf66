/*
 * Runs a Qlik query in BigQuery by writing its result to a temporary table in the cache project,
 * exporting that table to a Cloud Storage bucket under a per-query prefix, and then deleting the
 * table. ExtractQuery checks the license and chooses the mode. In Avro mode the exported objects
 * are read as rows through GoogleHelper only when Qlik enumerates the table. In CSV mode it
 * returns one metadata row per exported file and downloads the files to a server folder on a
 * background task, publishing each finished file in the static donwloadCSVFiles map. Later SELECT
 * AWAIT, DELETE and FINISH statements are handed to BigQueryConnectorHelper, and bucket and local
 * cleanup run by random chance set through parameters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Google.Cloud.BigQuery.V2;
using QlikView.Qvx.QvxLibrary;
using Google.Apis.Auth.OAuth2;
using System.Linq;
using Google.Apis.Bigquery.v2.Data;
using Google.Cloud.Storage.V1;
using Google.Apis.Storage.v1.Data;
using System.Threading.Tasks;
using static BigQueryConnector.QvBigQueryServer;
using Newtonsoft.Json;
using System.Threading;

namespace BigQueryConnector
{
    class QvBigQueryConnection : QvxConnection
    {
        /// <summary>
        /// Stays null until the first ExecuteExtractQuery fills it from the connection parameters.
        /// The Get* browsing methods below use it as it is, so they depend on it having been set
        /// first.
        /// </summary>
        public GoogleCredential googleCrednetials;

        /// <summary>
        /// These timestamps are only written to the log in Init, showing when the instance was
        /// built and when it was initialised.
        /// </summary>
        public string createTime = System.DateTime.Now.ToLongTimeString();
        public string initTime = "no init";

        public string connectionString = string.Empty;

        static long downloadProgress = 0;
        private Progress<long> downloadProgresHandlers = new Progress<long>(value =>
        {
            downloadProgress = value;
        });

        /// <summary>
        /// Static, so it is shared by every connection in the process. Each report adds its files
        /// to the map of Qlik path to server path, and AWAIT queries read from this map.
        /// </summary>
        internal static ConcurrentDictionary<string, string> donwloadCSVFiles = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Progress&lt;T&gt; runs this callback on the synchronization context captured at
        /// construction, or on the thread pool, so the merge can happen after Report has returned.
        /// Each report carries every file so far, so rewriting existing keys repeats the same
        /// values.
        /// </summary>
        private Progress<Dictionary<string, string>> downloadProgressCSVHandler = new Progress<Dictionary<string, string>>(list => {
            foreach (KeyValuePair<string, string> file in list)
            {
                donwloadCSVFiles[file.Key] = file.Value;
            }
        });
        
        /// <summary>
        /// Product name passed to the license check in ExtractQuery.
        /// </summary>
        internal static String connectorType = "BigQuery";

        internal static int waitTimeCSVDownloadedCheck = 400; // ms
        internal static int downloadFileWaitLimit = 360; // maximum number of tries for file to be downloaded, formula * configured ms is the turnaround time, so 400 ms and 360 is 2 minutes and 24 seconds worth of waiting time
        /// <summary>
        /// Interval in ms and try limit passed to AwaitFileSlot by the background downloader.
        /// </summary>
        internal static int waitTimeFileSlotCheck = 1000; // ms
        internal static int filesSlotWaitLimit = 600; // this is double by default since the file will generate a lockfile that also needs to be removed
        /// <summary>
        /// Slot count passed to AwaitFileSlot for each file the downloader fetches.
        /// </summary>
        internal static int numberOfFileSlots = 4;
        internal static int waitTimeAfterSlotCheck = 500;// ms

        /// <summary>
        /// Log levels are switched on here, and MTables is set to null, so the connection publishes
        /// no table list of its own.
        /// </summary>
        public override void Init()
        {
            initTime = System.DateTime.Now.ToLongTimeString();
            QvxLog.SetLogLevels(true, true);
            QlikHelper.QlikLog("Init Connection(): " + initTime + " created: " +createTime);
            MTables = null;
        }

        /// <summary>
        /// The browsing helpers below forward the cached credential to GoogleHelper and return its
        /// results.
        /// </summary>
        internal List<GoogleHelper.GoogleBucket> GetBuckets(string projectID)
        {
            List<Google.Apis.Storage.v1.Data.Bucket> buckets = GoogleHelper.GetBuckets(googleCrednetials, projectID);

            return GoogleHelper.ToGoogleBuckets(buckets);
        }

        internal List<GoogleHelper.GoogleItem> GetProjects()
        {
            string projectId = BigQueryConnectorHelper.GetMParameterValue(this, "project");

            return GoogleHelper.GetProjects(googleCrednetials, "");
        }

        internal List<GoogleHelper.GoogleItem> GetDatasets(string projectID)
        {

            return GoogleHelper.GetDatasets(googleCrednetials, projectID);
        }

        internal List<GoogleHelper.GoogleItem> GetTables(string projectID, string datasetID)
        {
            return GoogleHelper.GetTables(googleCrednetials, projectID, datasetID);
        }

        internal List<GoogleHelper.GoogleItem> GetFields(string projectID, string datasetID, string tableID)
        {
            return GoogleHelper.GetFields(googleCrednetials, projectID, datasetID, tableID);
        }

        /// <summary>
        /// Returns null when the license check fails. Inside CSV mode the control keyword must
        /// start the statement text exactly, because StartsWith is case-sensitive and allows no
        /// leading spaces.
        /// </summary>
        public override QvxDataTable ExtractQuery(string qlikQuery, List<QvxTable> qvxTables)
        {
            if (QlikHelper.VerifyLicense("License.lef", connectorType) == true)
            {
                QlikHelper.QlikLog("Valid license found, starting server, enjoy");

                string connectorMode = "avroLoader";
                try
                {
                    // Any exception from the parameter lookup leaves the avroLoader default in
                    // place.
                    connectorMode = BigQueryConnectorHelper.GetMParameterValue(this, "connectorMode");
                }
                catch (Exception) {
                    QlikHelper.QlikLog($"connector mode not set defaulting to {connectorMode}");
                }

                // Any value other than csvLoader, in any letter case, takes the Avro branch.
                if (connectorMode.Equals("csvLoader", StringComparison.OrdinalIgnoreCase))
                {
                    QlikHelper.QlikLog("Connector entrering csv mode");

                    if (qlikQuery.StartsWith("SELECT DELETE"))
                    {
                        QlikHelper.QlikLog("Found delete");
                        return new QvxDataTable(BigQueryConnectorHelper.DeleteFileFromQuery(qlikQuery));
                    }
                    else if (qlikQuery.StartsWith("SELECT AWAIT"))
                    {
                        QlikHelper.QlikLog("Found AWAIT");
                        // The map passed here is the one the background downloader fills, so AWAIT
                        // can only find a file after that download has reported it.
                        return new QvxDataTable(BigQueryConnectorHelper.AwaitFile(qlikQuery, donwloadCSVFiles, downloadFileWaitLimit, waitTimeCSVDownloadedCheck));
                    }
                    else if (qlikQuery.StartsWith("SELECT FINISH"))
                    {
                        QlikHelper.QlikLog("Found FINISH");
                        return new QvxDataTable(BigQueryConnectorHelper.FinishLoad(this, qlikQuery));
                    }
                    else
                    {
                        // Any other statement is run as a data query. In CSV mode its result is
                        // the file list, not the data.
                        return new QvxDataTable(ExecuteExtractQuery(qlikQuery, qvxTables, ConnectorMode.CSV));
                    }
                }
                else
                {
                    return new QvxDataTable(ExecuteExtractQuery(qlikQuery, qvxTables, ConnectorMode.AVRO));

                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// DIRECT has no case in the switches below and falls to their defaults: Avro format and
        /// URI, no compression and an empty cache folder.
        /// </summary>
        internal enum ConnectorMode
        {
            AVRO,
            CSV,
            DIRECT
        }

        /// <summary>
        /// Indexes of the CSV file table's fields, in the order of its field list.
        /// </summary>
        internal enum FilesFields
        {
            /// <summary>
            /// Rows are filled by casting these values to list indexes, so reordering them or the
            /// metaDataFields list without the other would put values under the wrong column.
            /// </summary>
            ServerPath,
            QlikPath,
            FileName,
            QueryUniqueID
        }
    

        /// <summary>
        /// Order matters here. The credential is resolved first because housekeeping, the export
        /// and the object listing all use it, and cleanup runs before this query's objects exist.
        /// Listing under the prefix comes only after the export job finishes. In Avro mode no data
        /// has been read when this returns.
        /// </summary>
        internal QvxTable ExecuteExtractQuery(string qlikQuery, List<QvxTable> qvxTables, ConnectorMode connectorMode)
        {
            QlikHelper.QlikLog("Connection parameters: " +QlikHelper.MparametersToString(MParameters));
            QlikHelper.QlikLog("QlikQuery: "+qlikQuery);

            QlikHelper.QlikLog($"start data Query setup");

            bool bigQueryOperationSuccess = false;

            // if this is set, all is set
            if (googleCrednetials == null)
            {
                // Once set, the credential is reused by later queries on the same instance without
                // reading the password parameter again.
                googleCrednetials = BigQueryConnectorHelper.SetGoogleCredentialFromQlik(this);
            }
            else
            {
                QlikHelper.QlikLog($"Credential set previously");
            }

            string cacheBucket = BigQueryConnectorHelper.GetMParameterValue(this, "cacheBucket");
            string cacheDataSetID = BigQueryConnectorHelper.GetMParameterValue(this, "cacheDataSet");

            string connectorName = BigQueryConnectorHelper.GetMParameterValue(this, "userID");
            string cacheProjectID = BigQueryConnectorHelper.GetMParameterValue(this, "project");

            Dictionary<string, string> qlikQueryOptions = BigQueryConnectorHelper.GetOptionsFromQuery(qlikQuery);

            // uniqueID depends only on the query text, while queryId adds a timestamp. The CSV
            // folder uses uniqueID and the bucket prefix uses queryId. For example,
            // 20190621_110703_<id> gives the prefix Qlik/<userID>/20190621_110703_<id>.
            string uniqueID = BigQueryConnectorHelper.CreateUniqueID(qlikQuery);
            // Two queries with the same text started in the same second get the same queryId, and
            // so the same table name and bucket prefix.
            string queryId = System.DateTime.Now.ToString("yyyyMMdd_hhmmss") +"_" + uniqueID;

            string prefix = "Qlik/" + connectorName + "/" + queryId;
            HandleHousekeeping(googleCrednetials, connectorMode, cacheBucket, "Qlik",connectorName, GetServerCacheFolderPath(this, connectorMode));

            // ExportDataToBucket either returns true or throws, so the listing below always runs
            // with true.
            bigQueryOperationSuccess = ExportDataToBucket(this, googleCrednetials, qlikQuery, connectorMode, connectorName, queryId, cacheProjectID, cacheDataSetID, cacheBucket, prefix);

            List<Google.Apis.Storage.v1.Data.Object> storageObjects = GetExportedStorageObjects(bigQueryOperationSuccess, cacheBucket, prefix);
            
            QlikHelper.QlikLog($"end data Query setup");

            if(connectorMode == ConnectorMode.CSV)
            {
                // CSV returns the file list and starts the download. Avro returns a table whose
                // rows are read from the bucket when Qlik enumerates them.
                return GetFilesFromCloudStorage(storageObjects, uniqueID, GetServerCacheFolderPath(this, connectorMode));
            }
            else
            {
                return GetDataFromCloudStorage(storageObjects);
            }


        }

        /// <summary>
        /// Fills a temporary table named Qlik_&lt;userID&gt;_&lt;queryId&gt; in the cache dataset
        /// with the query result, then extracts it to the bucket. For example, userID
        /// QlikBigQueryConName gives Qlik_QlikBigQueryConName_&lt;queryId&gt;, which matches the
        /// export file names. The table is deleted in finally whatever the outcome.
        /// </summary>
        private bool ExportDataToBucket(QvBigQueryConnection qvBigQueryConnection, GoogleCredential googleCrednetials, string qlikQuery, ConnectorMode connectorMode, string connectorName, string queryId, string cacheProjectID, string cacheDataSetID, string cacheBucket, string prefix)
        {
            string googleQuery = BigQueryConnectorHelper.GetGoogleQueryFromQlikQuery(qlikQuery);
            string parsedQueryProjectId = BigQueryConnectorHelper.GetProjectIdFromQuery(qlikQuery);
            bool bigQueryOperationSuccess;
            string tableName = "Qlik_" + connectorName + "_" + queryId;

            // A mismatch between the two projects is only logged. The SQL still runs through a
            // client for the cache project.
            if (cacheProjectID.Equals(parsedQueryProjectId, StringComparison.OrdinalIgnoreCase))
            {
                // Not much to do here, not doing anything at the moment though
            }
            else
            {
                QlikHelper.QlikLog($"Query project ({parsedQueryProjectId}) different from cache project ({cacheProjectID})");
            }


            Google.Apis.Bigquery.v2.Data.TableReference tableReferenceTempTable;

            //  This explicit project id needs to be present since we can cache the query results in a completely different project than  the query is run towards
            tableReferenceTempTable = GoogleHelper.CreateTableReference(cacheDataSetID, tableName, cacheProjectID);
            using (BigQueryClient bigQueryClient = BigQueryClient.Create(cacheProjectID, googleCrednetials))
            {
                try
                {
                    QlikHelper.QlikLog($"Creating Temp data Table");
                    BigQueryJob fillBigQueryJob = GoogleHelper.FillTableJob(bigQueryClient, googleQuery, tableReferenceTempTable, false, false);
                    // Blocks this thread until the job that fills the table has finished.
                    fillBigQueryJob.PollUntilCompleted();


                    QlikHelper.QlikLog($"Temp table created");
                    QlikHelper.QlikLog($"Starting export of Table");

                    BigQueryJob tableExportJob = GoogleHelper.ExtractToCloudStorageJob(bigQueryClient, tableReferenceTempTable, CreateExportUri(connectorMode, cacheBucket, prefix), SetExportFileFormat(connectorMode), SetCompression(qvBigQueryConnection, connectorMode));
                    tableExportJob.PollUntilCompleted();
                    // An export that ends with errors becomes an exception, which the catch below
                    // wraps again with the bigquery operations failed prefix.
                    if (tableExportJob.Status.Errors != null && tableExportJob.Status.Errors.Count > 0)
                    {
                        throw QlikHelper.QlikException($"BigQuery Job Failed with {tableExportJob.Status.Errors.Count} errors, check the job log in the console for BigQuery");
                    }
                    QlikHelper.QlikLog($"Export of Table completed");
                    bigQueryOperationSuccess = true;

                }
                catch (Exception ex)
                {
                    // Every failure, including the one raised above, is rethrown as a Qlik
                    // exception that carries only the message.
                    throw QlikHelper.QlikException("bigquery operations failed with error: " + ex.Message);
                }
                finally
                {
                    // The temporary table is deleted whether the jobs succeeded or not. If the
                    // delete throws, that exception replaces any exception already leaving the try
                    // block.
                    try
                    {
                        bigQueryClient.DeleteTable(tableReferenceTempTable);
                    }
                    catch (Exception ex)
                    {
                        QlikHelper.QlikError($"Failed to clean up table {tableReferenceTempTable} with error {ex.Message}");
                        throw ex;
                    }
                }
            }

            return bigQueryOperationSuccess;
        }

     
        /// <summary>
        /// Collects every object whose name starts with the prefix. Because the extract URI is the
        /// prefix plus a wildcard, these are the parts of this export. It throws when none are
        /// found, which also covers a false success flag.
        /// </summary>
        private List<Google.Apis.Storage.v1.Data.Object> GetExportedStorageObjects(bool bigQueryOperationSuccess, string cacheBucket, string prefix)
        {
            List<Google.Apis.Storage.v1.Data.Object> storageObjects = new List<Google.Apis.Storage.v1.Data.Object>();
            using (StorageClient storageClient = GoogleHelper.CreateStorageClient(googleCrednetials)) 
            {
                if (bigQueryOperationSuccess)
                {
                    QlikHelper.QlikLog("Getting storage object");

                    // Results are placed in bucket with the name prefix.
                    // This is configured in the advanced section of the REST API , jobConfiguration->extract->destinationUri
                    foreach (Google.Apis.Storage.v1.Data.Object storageObject 
                        in storageClient.ListObjects(cacheBucket, prefix))
                    {
                        storageObjects.Add(storageObject);
                        QlikHelper.QlikLog("Found " + storageObject.Name);
                    }
                    QlikHelper.QlikLog($"Found {storageObjects.Count} objects for query");
                }
            }

            if (storageObjects.Count == 0)
            {
                throw QlikHelper.QlikException("No storage object was located, please check the configuration");
            }

            return storageObjects;
        }

        /// <summary>
        /// The age limit defaults to 168 hours, which is seven days, and the same value is used for
        /// both bucket and local cleanup.
        /// </summary>
        private void HandleHousekeeping(GoogleCredential creadentials, ConnectorMode connectorMode, string cacheBucket, string basePath, string connectorName, string serverCacheFolderPath)
        {
            int deletePolicyInHours = GetConnectorSettingAsInt(this, "deletePolicyInhours", 168);

            //housekeeping
            Random bigQueryCleanupChance = new Random();

            // bucket cleanup
            if (connectorMode == ConnectorMode.CSV || connectorMode == ConnectorMode.AVRO)
            { 
                int cleanupPercent = GetConnectorSettingAsInt(this, "bucketCleanup", 0);

                // Next(1, 100) returns 1 to 99. A setting of 90 runs cleanup on 89 of every 99
                // draws, 0 never runs it, and 100 or more always does.
                if (bigQueryCleanupChance.Next(1, 100) < cleanupPercent)
                {
                    GoogleHelper.CleanCacheBucket(creadentials, cacheBucket, basePath,connectorName,deletePolicyInHours);
                }
                else
                {
                    QlikHelper.QlikLog($"skipping cleanup");
                }
            }

            // local disk cleup
            if (connectorMode == ConnectorMode.CSV)
            {
                int  cleanupPercent = GetConnectorSettingAsInt(this, "localCleanup", 0);

                if (bigQueryCleanupChance.Next(1, 100) < cleanupPercent)
                {
                    GoogleHelper.CleanLocalCache(serverCacheFolderPath, deletePolicyInHours);
                }
                else
                {
                    QlikHelper.QlikLog($"skipping cleanup");
                }
            }
        }

        private QvxTable GetDataFromCloudStorage(List<Google.Apis.Storage.v1.Data.Object> storageObjects)
        {

            QlikHelper.QlikLog($"start data handler setup");
            // The field layout comes from the first exported object only, and every part is later
            // read with that same configuration.
            List<GoogleHelper.QvxFieldConfiguration> qvxConfiguration = GoogleHelper.GetFieldAvroObject(googleCrednetials, storageObjects.First());

            // Maximum number of Avro objects read at the same time. The parameter "maxTasks" is
            // applied when it is a number.
            int maxTasks = 3; // Handle Avro objects in parallell using maximum maxTasks tasks at the same time
            try
            {
                // A failed TryParse sets maxTasks to 0, which is why the value is set back to 3.
                if (!int.TryParse(BigQueryConnectorHelper.GetMParameterValue(this, "maxTasks"), out maxTasks))
                {
                    maxTasks = 3;
                }

                QlikHelper.QlikLog($"max tasks set to {maxTasks}");
            } catch 
            {
                QlikHelper.QlikLog($"maxTasks isn't configured in config, defaulting to {maxTasks}. For best performance please define it. Consult the documentation for the right setting");

            }

            // get a list of the qvxfields from the new datatype
            List<QvxField> qvxFields = new List<QvxField>();
            foreach (GoogleHelper.QvxFieldConfiguration qvxFieldConfiguration in qvxConfiguration)
            {
                qvxFields.Add(qvxFieldConfiguration.QvxField);
            }
            // GetRows is a delegate, so nothing is downloaded or decoded until Qlik enumerates the
            // rows, and each enumeration calls HandleAvroObjectParallel again.
            QvxTable qvxTable = new QvxTable()
            {
                TableName = "BigQueryData",
                Fields = qvxFields.ToArray(),
                GetRows = delegate
                {
                    return GoogleHelper.HandleAvroObjectParallel(googleCrednetials,storageObjects, qvxConfiguration, maxTasks);
                }
            };
            QlikHelper.QlikLog($"end date handler setup");
            return qvxTable;
        }



        /// <summary>
        /// Builds the file table before any file is downloaded. Each row gives the future server
        /// path, the path Qlik loads from, the file name and the uniqueID. The download then starts
        /// in the background and the table is returned at once, so a script has to AWAIT a file
        /// before it loads it.
        /// </summary>
        private QvxTable GetFilesFromCloudStorage(List<Google.Apis.Storage.v1.Data.Object> storageObjects, string uniqueID, string pathCacheFolder)
        {

            QlikHelper.QlikLog($"start file handler setup");
            if (storageObjects != null)
            {
                if (storageObjects.Count == 0)
                {
                    throw QlikHelper.QlikException("No data generated by the query, please check the storage bucket and job log");
                }
            }

         
            List<QvxField> metaDataFields = new List<QvxField>()
            {
                new QvxField("serverPath", QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.ASCII),
                new QvxField("qlikPath", QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.ASCII),
                new QvxField("fileName", QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.ASCII),
                new QvxField("queryUniqueID", QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.ASCII)
            };


            List < QvxDataRow > dataRows = new List<QvxDataRow>();

            QlikHelper.QlikLog("using folder location: " + pathCacheFolder);
            // Creates the query folder before the downloader checks slots in it. If the folder
            // already exists, as when the same query text runs again, CreateDirectory leaves it as
            // it is.
            System.IO.Directory.CreateDirectory(pathCacheFolder + "/" + uniqueID);
            foreach (Google.Apis.Storage.v1.Data.Object storageObject in storageObjects)
            {
                string fileName = GoogleHelper.GetFileFromStorageObject(storageObject);
                // These are the same helpers the downloader uses, so serverPath matches where the
                // file lands and qlikPath matches the key it publishes in donwloadCSVFiles.
                string serverPath = BigQueryConnectorHelper.CreateFilePathForCSV(pathCacheFolder, uniqueID, fileName);
                string qlikPath = BigQueryConnectorHelper.CreateQlikPathForCSV(uniqueID, fileName);

                // Handle server metadata
                QvxDataRow qvxDataRow = new QvxDataRow();
                qvxDataRow[metaDataFields[(int)FilesFields.ServerPath]] = serverPath;
                qvxDataRow[metaDataFields[(int)FilesFields.QlikPath]] = qlikPath;
                qvxDataRow[metaDataFields[(int)FilesFields.FileName]] = fileName;
                qvxDataRow[metaDataFields[(int)FilesFields.QueryUniqueID]] = uniqueID;
                dataRows.Add(qvxDataRow);
            }

            QvxTable qvxTable = new QvxTable()
            {
                TableName = "BigQueryCSVFiles",
                Fields = metaDataFields.ToArray(),
                GetRows = delegate
                {
                    // Returns the same prebuilt list on every enumeration.
                    return dataRows;
                }
            };
            QlikHelper.QlikLog($"end date handler setup");
            // The task is not awaited. The OnlyOnFaulted continuation only logs the base
            // exception's message, and the table is returned right away.
            BackgroudFileDownloader(storageObjects, downloadProgressCSVHandler, pathCacheFolder, uniqueID)
                .ContinueWith(download => QlikHelper.QlikError("Background Downloader failed: " + download.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
            return qvxTable;
        }

        /// <summary>
        /// Runs on the thread pool and handles the objects one at a time, in list order. For each
        /// object it clears earlier files from the query folder, waits for a free slot and then one
        /// more interval, downloads the object under a lock file, deletes it from the bucket and
        /// reports the files gathered so far.
        /// </summary>
        private Task BackgroudFileDownloader(List<Google.Apis.Storage.v1.Data.Object> storageObjects, IProgress<Dictionary<string, string>> progress, string pathCacheFolder, string uniqueID)
        {
            QlikHelper.QlikLog("starting Background Downloader");
            return Task.Run(() =>
            {
                Dictionary<string, string> loadFiles = new Dictionary<string, string>();
                using (StorageClient storageClient = GoogleHelper.CreateStorageClient(googleCrednetials))
                {
                    foreach (Google.Apis.Storage.v1.Data.Object storageObject in storageObjects)
                    {
                        // remove files that has been downloaded in previous downloads
                        // used file qlikpath as index even here
                        BigQueryConnectorHelper.DeleteServerFilesFromFolder(pathCacheFolder + "/" + uniqueID);
                        BigQueryConnectorHelper.AwaitFileSlot(pathCacheFolder + "/" + uniqueID, filesSlotWaitLimit, numberOfFileSlots, waitTimeFileSlotCheck);

                        // let's not flood the server
                        Thread.Sleep(waitTimeFileSlotCheck);
                        string fileName = GoogleHelper.GetFileFromStorageObject(storageObject);
                        string serverPath = BigQueryConnectorHelper.CreateFilePathForCSV(pathCacheFolder, uniqueID, fileName);


                        QlikHelper.QlikDebug("stargin download of " + serverPath);
                        // The .LOCK file sits beside the target while it is being written. Dispose
                        // closes it at once, so no open handle is kept during the download.
                        string serverPathLocked = serverPath + ".LOCK";

                        // create lockfile
                        File.Create(serverPathLocked).Dispose();

                        GoogleHelper.DownloadObject(serverPath, storageClient, storageObject);

                        // remove lockfile
                        File.Delete(serverPathLocked);

                        loadFiles.Add(BigQueryConnectorHelper.CreateQlikPathForCSV(uniqueID, fileName), serverPath);
                        QlikHelper.QlikDebug("Deleting Object: " + storageObject.Name);
                        // Each object is removed right after its download, so a completed download
                        // leaves no objects under the prefix.
                        storageClient.DeleteObject(storageObject);
                        //Progress while downloading
                        progress.Report(new Dictionary<string, string>(loadFiles));
                        QlikHelper.QlikDebug($"updated progress with {BigQueryConnectorHelper.CreateQlikPathForCSV(uniqueID, fileName)} and {serverPath}, added {loadFiles.Count()} files");
                    }
                }
                QlikHelper.QlikLog("Background Downloader completed");
            });

        }

        /// <summary>
        /// The format must agree with the extension that CreateExportUri writes for the same mode.
        /// </summary>
        private static FileFormat SetExportFileFormat(ConnectorMode connectorMode)
        {
            switch (connectorMode) { 
                case ConnectorMode.CSV:
                    return FileFormat.Csv;
                case ConnectorMode.AVRO:
                    return FileFormat.Avro;
                default:
                    QlikHelper.QlikError($"unhandled connector mode ({connectorMode}) fileformat, setting to default avro");
                    return FileFormat.Avro; 
            }
        }


        private static string CreateExportUri(ConnectorMode connectorMode, string cacheBucket, string prefix)
        {
            switch (connectorMode)
            {
                case ConnectorMode.CSV:
                    return "gs://" + cacheBucket
                                + "/" + prefix + "*.csv";
                case ConnectorMode.AVRO:
                    return "gs://" + cacheBucket
                                + "/" + prefix + "*.avro";

                default:
                    QlikHelper.QlikError($"unhandled connector mode ({connectorMode}) ExportUri, setting to default *.avro");
                    return "gs://" + cacheBucket
                                + "/" + prefix + "*.avro";
            }
            
        }

        /// <summary>
        /// Only Avro reads useCompression, and an unparsable value yields false because TryParse
        /// sets its output to false. CSV and every other mode return false.
        /// </summary>
        private static bool SetCompression(QvBigQueryConnection qvBigQueryConnection, ConnectorMode connectorMode)
        {
            bool compression = false;
            switch (connectorMode)
            {
                case ConnectorMode.AVRO:
                    try
                    {
                        bool.TryParse(BigQueryConnectorHelper.GetMParameterValue(qvBigQueryConnection, "useCompression"), out compression);
                        QlikHelper.QlikLog($"useCompression for avro set to {compression}");
                    }
                    catch
                    {
                        QlikHelper.QlikLog($"useCompression isn't configured in config, defaulting to {compression}. For best performance please define it (true/false). Consult the documentation for the right setting");

                    }
                    break;
                case ConnectorMode.CSV:
                    compression = false; // csv doesn't support snappy compression in BigQuery external table
                    return compression;
            }
            return compression;
        }

        /// <summary>
        /// Only CSV uses a server folder. Avro mode reads objects through the credential, so it
        /// gets an empty path.
        /// </summary>
        private static string GetServerCacheFolderPath(QvBigQueryConnection qvBigQueryConnection, ConnectorMode connectorMode)
        {

            switch (connectorMode)
            {
                case ConnectorMode.CSV:
                    return BigQueryConnectorHelper.GetMParameterValue(qvBigQueryConnection, "serverCacheFolderPath");
                case ConnectorMode.AVRO:
                    return "";

                default:
                    QlikHelper.QlikError($"unhandled connector mode ({connectorMode}) fileformat, setting empty");
                    return ""; 
            }
        }

        /// <summary>
        /// Reads an integer connection parameter. When reading the parameter throws or its value is
        /// not a number, the given default is returned.
        /// </summary>
        private static int GetConnectorSettingAsInt(QvBigQueryConnection qvBigQueryConnection, string parameterName, int defaultValue)
        {
            int parameterValue = defaultValue;
            try
            {
                // The reset is needed because a failed TryParse writes 0 over the default. For
                // example, deletePolicyInhours set to abc gives 168, not 0.
                if (!int.TryParse(BigQueryConnectorHelper.GetMParameterValue(qvBigQueryConnection, parameterName), out parameterValue))
                {
                    parameterValue = defaultValue;
                }

                QlikHelper.QlikLog($"{parameterName} set to {parameterValue}");
            }
            catch
            {
                QlikHelper.QlikLog($"{parameterName} isn't configured in config, defaulting to {parameterValue}.");

            }

            return parameterValue;
        }
    }
}
