using Google.Apis.Auth.OAuth2;
using Google.Apis.Bigquery.v2.Data;
using Google.Cloud.BigQuery.V2;
using QlikView.Qvx.QvxLibrary;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace BigQueryConnector
{
    /// <summary>
    /// Class for query parsing  
    /// </summary>
    internal class BigQueryConnectorHelper
    {
        /// <summary>
        /// Retrives the query for Google API, should be the last portion of the Qlik query
        /// </summary>
        /// <param name="qlikQuery"></param>
        /// <returns></returns>
        public static string GetGoogleQueryFromQlikQuery(string qlikQuery)
        {
            try
            {
                // The match is case-sensitive and PROJECT must occur exactly once, so the word
                // PROJECT inside the SQL text makes parsing fail.
                string[] projectParts = qlikQuery.Split(new string[] { "PROJECT" }, StringSplitOptions.None);
                if (projectParts.Length != 2)
                {
                    throw QlikHelper.QlikException(string.Format("Failed to Parse query, missing keyword PROJECT. Found {0} expected 1", projectParts.Length - 1));
                }
                string[] queryParts = projectParts[0].Split(new string[] { "QUERY" }, StringSplitOptions.None);
                if (queryParts.Length != 2)
                {
                    throw QlikHelper.QlikException(string.Format("Failed to Parse query, missing keyword QUERY. Found {0} expected 1", queryParts.Length - 1));
                }
                // Returns the text between QUERY and PROJECT untrimmed. "QUERY SELECT 1 PROJECT p"
                // gives " SELECT 1 ".
                return queryParts[1];
            }
            catch (Exception ex)
            {
                // This catch also wraps the two keyword exceptions thrown above, so their specific
                // message ends up inside this generic one. A null query lands here too.
                throw QlikHelper.QlikException("Failed to Parse query, please check that the keywork PROJECT and QUERY is pressent. Failed with error " + ex.Message);
            }
        }

        public static string GetProjectIdFromQuery(string qlikQuery)
        {
            // Indexing [1] throws IndexOutOfRangeException when PROJECT is absent. The result is
            // the text between the first PROJECT and the first OPTIONS after it, e.g. "QUERY
            // SELECT 1 PROJECT my-proj OPTIONS timeoutMs 5000" gives "my-proj".
            string[] project_idq = qlikQuery.Split(new string[] { "PROJECT" }, StringSplitOptions.None)[1].Split(new string[] { "OPTIONS" }, StringSplitOptions.None);
            if (project_idq.Length >= 1)
            {
                string project_id = project_idq[0].Trim();
                QlikHelper.QlikLog("Query projectID Name: " + project_id);
                return project_id;
            }
            throw QlikHelper.QlikException("project id is not defined in query, please specify");
        }
        /// <summary>
        /// Part of Qlik query that is after project name and belongs to options set and end of query, used for biqquery extras and connector extras
        /// <para>
        /// Extra options for BigQuery: 
        /// </para>
        /// <para>useQueryCache                                   Boolean, specifies whether to look for the result in the query cache. Default is TRUE.</para>
        /// <para>maxBadRecords                                   Integer, is the maximum number of bad records that BigQuery can ignore when running the job. If the number of bad records exceeds this value, an invalid error is returned in the job result. The default value is 0, which requires that all records be valid.</para>
        /// <para>timeoutMs                                       Integer, is how long to wait for the query to complete, in milliseconds, before returning. Default is 10 seconds. If the timeout passes before the job completes, an error will be returned.</para>
        /// <para>                                                Note: A call to getList() will continue to wait for the job to complete (does not time out).</para>
        /// <para>For Connector extras:</para>
        /// <para>cleanCache                                      Integer, Seconds to wait before cache is cleared, only needed to load CSVFiles</para>
        /// <para>                                                     MUST be larger then the biggest CSV file to avoid crash or empty rows in qlik load scrip</para>
        /// <para>filesSlotWaitLimit                               Integer, Number of seconds to wait for a free file slot, if reached failsafe will kick in and throw and error</para>
        /// <para>downloadFileWaitLimit                            Integer, Number of seconds to wait for a download to complete, if reached failsafe will kick in and throw and error</para>
        /// <para>waitTimeCSVDownloadedCheck                       Integer, Number of seconds to wait between checks for download complete</para>
        /// <para>waitTimeFileSlotCheck                            Integer, Number of seconds to wait between checks for file slots</para>
        /// </summary>
        /// <param name="qlikQuery"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetOptionsFromQuery(string qlikQuery)
        {
            // Only the segment after the last PROJECT is used, and only the text after its first
            // OPTIONS. Any later OPTIONS splits off and is ignored.
            string[] optionsParts = qlikQuery.Split(new string[] { "PROJECT" }, StringSplitOptions.None).Last().Split(new string[] { "OPTIONS" }, StringSplitOptions.None);
            if (optionsParts.Length > 1)
            {
                Dictionary<string, string> query_options = new Dictionary<string, string>();
                // "useQueryCache false, timeoutMs 20000" gives {useQueryCache: "false", timeoutMs:
                // "20000"}.
                string[] options_split = optionsParts[1].Trim().Split(new char[] { ',' });

                foreach (string option in options_split)
                {
                    // Name and value must be separated by exactly one space. Two spaces produce an
                    // empty entry and the count check throws. An empty text after OPTIONS also
                    // throws, because it splits into one empty argument.
                    string[] argument = option.Trim().Split(new char[] { ' ' });
                    if (argument.Length == 2)
                    {
                        // Add throws ArgumentException on a repeated option name. Keys are
                        // case-sensitive and values stay unparsed strings.
                        query_options.Add(argument[0], argument[1]);
                    }
                    else
                    {
                        throw QlikHelper.QlikException(string.Format("Options has no or to many arguments, found {0} arguments", argument.Length - 1));
                    }
                }
                QlikHelper.QlikLog(string.Format("Query has {0} options ", query_options.Count));
                return query_options;
            }
            throw QlikHelper.QlikException("Options is not defined in query, please specify");
        }

        /// <summary>
        /// Returns the Qlik path that is stated in first argument of the await query 
        /// <para>Examples: /1FD58EFACA8BD1C15FA645B75E8C3F7B/FaRR.csv  /826751EF33D93F7EAE19D6E9A8E50F5F/test7.parquet</para>
        /// </summary>
        /// <param name="qlikQuery"></param>
        /// <returns>Server path</returns>
        private static string GetQlikPathFromQuery(string qlikQuery)
        {
            if (!qlikQuery.ToLower().Contains("await"))
            {
                throw QlikHelper.QlikException("Query for await is missing AWAIT keyword");
            }
            else
            {
                // The keyword is matched case-insensitively at its last occurrence, so a path
                // containing "await" is cut after it. "AWAIT /ab12/f.csv" gives "/ab12/f.csv".
                return qlikQuery.Substring(qlikQuery.ToLower().LastIndexOf("await") + "await".Length).Trim();
            }
        }

        /// <summary>
        /// Returns the Server path that is stated in first argument of the delete query  
        /// <para>Examples: /1FD58EFACA8BD1C15FA645B75E8C3F7B/FaRR.csv  /1FD58EFACA8BD1C15FA645B75E8C3F7B</para>
        /// </summary>
        /// <param name="qlikQuery"></param>
        /// <returns></returns>
        private static string GetServerPathFromQuery(string qlikQuery)
        {
            if (!qlikQuery.ToLower().Contains("delete"))
            {
                throw QlikHelper.QlikException("Query for delete is missing DELETE keyword");
            }
            else
            {
                // Same rule as the await path: last case-insensitive "delete", rest trimmed.
                return qlikQuery.Substring(qlikQuery.ToLower().LastIndexOf("delete") + "delete".Length).Trim();
            }
        }

        /// <summary>
        /// Returns first argument of the finish query  
        /// <para>Examples: 1FD58EFACA8BD1C15FA645B75E8C3F7B</para>
        /// </summary>
        /// <param name="qlikQuery"></param>
        /// <returns></returns>
        private static string GetCachDirFromQuery(string qlikQuery) 
        {
            if (!qlikQuery.ToLower().Contains("finish"))
            {
                throw QlikHelper.QlikException("Query for finish is missing Finish keyword");
            }
            else
            {
                // Same rule: everything after the last "finish", trimmed, is taken as the cache
                // folder name.
                return qlikQuery.Substring(qlikQuery.ToLower().LastIndexOf("finish") + "finish".Length).Trim();
            }

        }

        /// <summary>
        /// Checks if a free file slot is available, else waits
        /// </summary>
        /// <param name="serverPath"></param>
        /// <param name="filesSlotWaitLimit"></param>
        /// <param name="numberOfFileSlots"></param>
        /// <param name="waitTimeFileSlotCheck"></param>
        public static void AwaitFileSlot(string serverPath, int filesSlotWaitLimit, int numberOfFileSlots, int waitTimeFileSlotCheck)
        {
            int numberOffiles = Directory.GetFiles(serverPath, "*.csv", System.IO.SearchOption.TopDirectoryOnly).Length;
            int fileSlotWaitCount = 0;

            // Only top-level .csv files count as used slots. With zero or fewer slots this always
            // loops until the limit throws. A missing folder makes GetFiles throw.
            while (numberOffiles >= numberOfFileSlots)
            {
                fileSlotWaitCount += 1;
                QlikHelper.QlikDebug(String.Format("Waiting for a free slot, Currently found {0} files, number of slots {1}", numberOffiles, numberOfFileSlots));

                if (fileSlotWaitCount > filesSlotWaitLimit)
                {
                    throw QlikHelper.QlikException(String.Format("Wait for file slot at path: {0} timedout after {1}", serverPath, fileSlotWaitCount));
                }

                // Thread.Sleep takes milliseconds, so waitTimeFileSlotCheck is in milliseconds.
                // The limit counts checks, not time: limit 3 with 1000 ms sleeps three times,
                // about 3 s, then throws on the fourth check.
                Thread.Sleep(waitTimeFileSlotCheck);
                // Marked files are removed before the recount so they free slots for this check.
                DeleteServerFilesFromFolder(serverPath); //clear up files that could be stuck from earlier
                numberOffiles = Directory.GetFiles(serverPath, "*.csv", System.IO.SearchOption.TopDirectoryOnly).Length;
            }
        }

        /// <summary>
        /// Awaits until a file is downloaded
        /// </summary>
        /// <param name="awaitQuery"></param>
        /// <param name="downloadFiles"></param>
        /// <param name="downloadFileWaitLimit"></param>
        /// <param name="waitTimeCSVDownloadedCheck"></param>
        /// <returns></returns>
        public static QvxTable AwaitFile(string awaitQuery, IDictionary<string, string> downloadFiles, int downloadFileWaitLimit , int waitTimeCSVDownloadedCheck)
        {
            string awaitFilePath = GetQlikPathFromQuery(awaitQuery); 
            int downloadFileWaitCount = 0;

            // A Qlik path is checked at its server path from the download map, any other path as it is
            string serverPath;
            bool isDownloaded = CheckIfFileIsDownloaded(downloadFiles.TryGetValue(awaitFilePath, out serverPath) ? serverPath : awaitFilePath);

            while (!isDownloaded)
            {
                downloadFileWaitCount += 1;
                if (downloadFileWaitCount > downloadFileWaitLimit)
                {
                    throw QlikHelper.QlikException(String.Format("File {0} timedout after {1}", awaitFilePath, downloadFileWaitCount));
                }
                Thread.Sleep(waitTimeCSVDownloadedCheck); 
                // The map is read again on every check, so an entry added while waiting is used.
                isDownloaded = CheckIfFileIsDownloaded(downloadFiles.TryGetValue(awaitFilePath, out serverPath) ? serverPath : awaitFilePath);
            }
            QlikHelper.QlikDebug("Found File countinue load");
            // serverPath is null when the map had no entry, and the awaited path is reported
            // instead.
            return QlikHelper.CreateSimpleTable("DownloadedCSVFiles", "Download Files Server Path", new string[] { serverPath ?? awaitFilePath });
        }
        /// <summary>
        /// Deletes a file from the server
        /// </summary>
        /// <param name="deleteQuery"></param>
        /// <returns></returns>
        public static QvxTable DeleteFileFromQuery(string deleteQuery) 
        {
            string deleteFilePath = GetServerPathFromQuery(deleteQuery); 
            DeleteServerFile(deleteFilePath);
            return QlikHelper.CreateSimpleTable("DeletedFiles", "Deleted Files Server Path", new string[] { deleteFilePath });
        }

        /// <summary>
        /// Finishes a query by removing the fodler created and all files in it if any.
        /// </summary>
        /// <param name="qvBigQueryConnection"></param>
        /// <param name="finishQuery"></param>
        /// <returns></returns>
        public static QvxTable FinishLoad(QvBigQueryConnection qvBigQueryConnection, string finishQuery) 
        {
            string cacheDir = GetCachDirFromQuery(finishQuery);
            // This sits outside the try, so a missing or empty serverCacheFolderPath propagates as
            // a plain Exception rather than an ERROR row.
            string filePath = GetMParameterValue(qvBigQueryConnection, "serverCacheFolderPath") + "/" + cacheDir;
           
            try
            {
                if (System.IO.Directory.Exists(filePath))
                {
                    DeleteServerFilesFromFolder(filePath);
                    // A non-recursive delete throws IOException if any unmarked file is still in
                    // the folder. The catch below turns that into an ERROR row instead of failing
                    // the load.
                    System.IO.Directory.Delete(filePath, false); //remove directory, fails if it is not empty
                    QlikHelper.QlikDebug("Finish successful folder " + filePath + " removed");
                    return QlikHelper.CreateSimpleTable("QueryLoadStatus", "jobStatus", new string[] { "OK" });
                }
                else
                {
                    QlikHelper.QlikDebug("Failed to remove folder " + filePath);
                    return QlikHelper.CreateSimpleTable("QueryLoadStatus", "jobStatus", new string[] { "ERROR"});
                }

            }
            catch (Exception ex)
            {
                QlikHelper.QlikError("Failed with error " + ex.Message);
                return QlikHelper.CreateSimpleTable("QueryLoadStatus", "jobStatus", new string[] { "ERROR" });
            }
             
            
        }

        /// <summary>
        /// Getting mparamters from Qlik and sets google credentials
        /// </summary>
        /// <param name="qvBigQueryConnection"></param>
        /// <returns>GoogleCredential object</returns>
        public static GoogleCredential SetGoogleCredentialFromQlik(QvBigQueryConnection qvBigQueryConnection) 
        {
            string val;
            if (qvBigQueryConnection.MParameters != null && qvBigQueryConnection.MParameters.TryGetValue("password", out val))
            {
                // This also throws when credentials are already set on the connection. An empty
                // password is rejected.
                if (val.Length > 0 && qvBigQueryConnection.googleCrednetials == null)
                {
                    QlikHelper.QlikLog("Setting Google Credentials from Qlik");
                    return GoogleHelper.GetCredentialFromJson(val);
                }
                else
                {
                    throw QlikHelper.QlikException("Could not get google credentials, check the connector config");
                }
            }
            else
            {
                throw QlikHelper.QlikException("Could not get google credentials, check the connector config");
            }
        }

        /// <summary>
        /// Simple class to build query fields from, since BigQueryResult have a wierd ass way of validating field names.
        /// </summary>
        public class QueryField 
        {
            public QvxField qvxField; //Qlik object for fields
            public string uniqueName; //unqiue identifier of field, since qlik can't handle unlimited TABLE.FIELD at one point in the project
            public string aliasName; //BigQuery field name from AS alias, else getequal to qvxField name

            public QueryField(QvxField qvxField, string uniqueName, string aliasName) 
            {
                this.qvxField = qvxField;
                this.uniqueName = uniqueName;
                this.aliasName = aliasName;
            }
        }

        /// <summary>
        /// Converts QueryField list to QvxTable list
        /// </summary>
        /// <param name="fields"></param>
        /// <returns></returns>
        private static List<QvxField> QvxFieldsFromQueryFields(List<QueryField> fields) 
        {
            List<QvxField> outField = new List<QvxField>();
            // Field order is kept, matching the order of the QueryField list.
            foreach (QueryField field in fields) 
            {
                outField.Add(field.qvxField);
            }
            return outField;
        }

        /// <summary>
        /// Get a named MParameter value from Qlik
        /// </summary>
        /// <param name="qvBigQueryConnection"></param>
        /// <param name="parameterName"></param>
        /// <returns></returns>
        public static string GetMParameterValue(QvBigQueryConnection qvBigQueryConnection, string parameterName) 
        {
            string val;
            if (qvBigQueryConnection.MParameters != null && qvBigQueryConnection.MParameters.TryGetValue(parameterName, out val))
            {
                // An empty value is treated like a missing one. Both throw a plain Exception, not
                // a QlikException.
                if (val.Length > 0)
                {
                    return val;
                }
                else
                {
                    throw new Exception("Could not get " + parameterName + ", from Qlik");
                }
            }
            throw new Exception("Could not get " + parameterName + ", from Qlik");
        }

        /// <summary>
        /// Creates unique hash based on query string and current process id
        /// </summary>
        /// <param name="qlikQuery"></param>
        /// <returns></returns>
        public static string CreateUniqueID(string qlikQuery) 
        {
            // The same query in the same process always gets the same ID, so identical queries
            // there share one cache folder.
            string uniqueString = Process.GetCurrentProcess().Id.ToString(); 
            return QlikHelper.GetHash(qlikQuery + uniqueString);
        }

        /// <summary>
        /// Creates a path for csv file in Qlik cache folder
        /// </summary>
        /// <param name="pathCacheFolder"></param>
        /// <param name="uniqueID"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string CreateFilePathForCSV(string pathCacheFolder,string uniqueID, string fileName) 
        {
            return pathCacheFolder + "/"+ uniqueID + "/" + fileName;
        }

        /// <summary>
        /// Creates a path for csv file in Qlik
        /// </summary>
        /// <param name="uniqueID"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string CreateQlikPathForCSV(string uniqueID, string fileName) 
        {
            // This path must equal the key that AwaitFile looks up in downloadFiles. Cache
            // "C:/cache", ID "ab12", file "f.csv" gives "/ab12/f.csv" here and
            // "C:/cache/ab12/f.csv" from CreateFilePathForCSV.
            return "/" + uniqueID + "/" + fileName;
        }

        /// <summary>
        /// Checks if a file is downloaded or not by checking that the file exists
        /// </summary>
        /// <param name="serverPath"></param>
        /// <returns></returns>
        private static bool CheckIfFileIsDownloaded(string serverPath) 
        {
            // True as soon as the path exists, whatever its size.
            return File.Exists(serverPath); //csv check
        }

        /// <summary>
        /// Goes through folder and deletes all marked files
        /// </summary>
        /// <param name="serverPath"></param>
        public static void DeleteServerFilesFromFolder(string serverPath) 
        {
            // A marker "x.csv.DELETE" flags "x.csv" for removal. Only the top level is searched.
            string[] deleteFiles = Directory.GetFiles(serverPath, "*.DELETE",SearchOption.TopDirectoryOnly);
            QlikHelper.QlikDebug(string.Format("Found {0} files to delete",deleteFiles.Length));

            // Replace strips every ".DELETE" in the full path, folder names included, not only the
            // suffix. Both deletes are attempted, since DeleteServerFile logs its failures.
            foreach (string deletFile in deleteFiles) 
            {
                //remove file that is marked for delete and the marker
                DeleteServerFile(deletFile.Replace(".DELETE", "")); 
                DeleteServerFile(deletFile);
            }
        }
        
        /// <summary>
        /// Deletes file from server after giving full file path
        /// </summary>
        /// <param name="filePath"></param>
        private static void DeleteServerFile(string filePath) 
        {
            try
            {
                // A missing file is only logged, so deleting twice is harmless.
                if (System.IO.File.Exists(filePath))
                {
                    QlikHelper.QlikDebug("Deleting file: " + filePath);
                    System.IO.File.Delete(filePath);
                }
                else
                {
                    QlikHelper.QlikError("File not found: " + filePath);
                }
            }
            catch (System.IO.IOException ex)
            {
                QlikHelper.QlikError("IO error for file: " + filePath + ", with message " + ex.Message);
            }
        }

    }
}
