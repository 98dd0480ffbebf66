/*
 * Serves the analytics tool's connector requests by handing out one cached connection and
 * answering JSON requests through a dispatch on the method name. Each request first passes through
 * ConfigureConnection, which builds Google credentials from the connection's password parameter
 * and stores them on the connection. Later handlers and verifyCredentials read that shared state.
 * Handlers list projects, datasets, tables or fields, test credentials, read a connection
 * parameter, or return a loader script with its cache path filled in, and HandleJsonRequest
 * serializes their response objects with ToJson. Empty listings come back as Message replies of
 * type Error rather than as empty lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QlikView.Qvx.QvxLibrary;
using System.Runtime.Serialization;
using System.IO;

namespace BigQueryConnector {
    class QvBigQueryServer : QvxServer {
        /// <summary>
        /// Holds at most one connection per server instance; it is reused for every later
        /// CreateConnection call.
        /// </summary>
        QvBigQueryConnection qvBigQueryConnection;
        public override QvxConnection CreateConnection() {
             QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "Create Connection");
            //create (or return) the custom connection class for this connector
            if (qvBigQueryConnection == null) {
                // Created only on the first call, so parameters and credentials stored on the
                // connection persist for as long as this server object lives.
                qvBigQueryConnection = new QvBigQueryConnection();
            }

            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "Connection created");
            return qvBigQueryConnection;
        }

        /// <summary>
        /// Returns the same fixed string on every call, whatever parameters the user entered.
        /// </summary>
        public override string CreateConnectionString() {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "CreateConnectionString()" + "Server=localhost");
            //create the setup string that identifies the connection.
            return "Server=localhost";
        }

        /// <summary>
        /// Adds nothing to the base behaviour except a log line; the base method is called once for
        /// the log and again for the return value.
        /// </summary>
        public override string CreateSelectStatement() {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "CreateSelect " + base.CreateSelectStatement());
            return base.CreateSelectStatement();
        }

        /// <summary>
        /// Dispatches one request from the analytics tool by method name and always answers with a
        /// JSON string; any exception is logged and turned into an error reply rather than rethrown.
        /// Missing userParameters entries throw IndexOutOfRange and land in that catch.
        /// </summary>
        public override string HandleJsonRequest(string method, string[] userParameters, QvxConnection qvxConnection) {
            try {
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "Method:" + method);

                QvDataContractResponse response;
                // Runs before the switch so every handler already sees credentials built from the
                // password parameter. The method casts with as, so a connection of another type
                // yields null and throws inside the try.
                QvBigQueryConnection connection = ConfigureConnection(qvxConnection);
                // TryGetValue overwrites these empty-string defaults with null when a key is
                // missing. Of the four values, only password is used again below, as the fallback
                // key for testConnection.
                String provider = "";
                connection.MParameters.TryGetValue("provider", out provider);
                String userid = "";
                connection.MParameters.TryGetValue("userid", out userid);
                String password = "";
                connection.MParameters.TryGetValue("password", out password);
                String googleEndPoint = "";
                connection.MParameters.TryGetValue("googleEndPoint", out googleEndPoint);
                // The log copy comes from WithoutPassword, so the service account key held in
                // password never reaches the log.
                QlikHelper.QlikLog("connection: " + QlikHelper.MparametersToString(WithoutPassword(connection.MParameters)));


                QlikHelper.QlikLog("HandleJsonRequest " + DateTime.Now.ToLongTimeString() + " Init: " + connection.initTime+" created: "+connection.createTime);
                switch (method) {
                    case "getInfo":
                        response = getInfo(connection);
                        break;
                    case "getProjects":
                        response = getProjects(connection);
                        break;
                    case "getDatasets":
                        // The positional userParameters narrow the request one level at a time.
                        // Datasets need a project, tables need a project and a dataset, and fields
                        // also need a table ID.
                        response = getDatasets(connection, userParameters[0]);
                        break;
                    case "getTables":
                        response = getTables(connection, userParameters[0],userParameters[1]);
                        break;
                    case "getFields":
                        response = getFields(connection, userParameters[0], userParameters[1],userParameters[2]);
                        break;
                    case "testConnection":
                        
                        // Expects five parameters in this order: account name, key, project, cache
                        // dataset and bucket. The stored password stands in for the key when the
                        // second one is empty.
                        response = TestConnection(userParameters[0], userParameters[1], userParameters[2], userParameters[3], userParameters[4], connection,password);
                        break;

                    case "getConnectionParameter":
                        response = getConnectionParameter(connection, userParameters[0]);
                        break;

                    // The case label must match the incoming method name exactly, spelling
                    // included, because the switch compares strings ordinally.
                    case "getCSVLoderSript":
                        response = getCSVLoaderScript(connection);
                        break;

                    default:
                        // An unrecognised name still produces an ordinary Info reply, not an
                        // Error-typed Message.
                        response = new Info() { qMessage = "Unknown command" };
                        break;
                }
                return ToJson(response);
            }
            catch (Exception ex) {
                // Only the first level of inner exception is reported; deeper nesting is dropped
                // from the log line.
                string innerException = "";
                if (ex.InnerException != null) {
                    innerException += ex.InnerException.Message;
                }
                QlikHelper.QlikError("Request error, exception: " + ex.Message + " Source " + ex.Source + " inner exception " + innerException + " Stacktrace " + ex.StackTrace);
                return ToJson(new Message() { qMessage = "Request error: " + ex.Message, type = "Error" });
            }
        }

        /// <summary>
        /// Starts from a failing result and replaces it only when GoogleHelper confirms the stored
        /// credentials. When verification throws, the exception text is appended to the failure
        /// message, for example "Credentials Invalid! - Error : &lt;text&gt;".
        /// </summary>
        public VerifyCredentialsResult verifyCredentials(QvBigQueryConnection connection) {
            VerifyCredentialsResult result = new VerifyCredentialsResult(false, "Credentials Invalid!");
            try {
                if (GoogleHelper.VerifyCredentials(connection.googleCrednetials)) {
                    return new VerifyCredentialsResult(true, "Credentials OK!");
                }
            } catch (Exception ex) {
                QlikHelper.QlikLog("Access error, exception: " + ex.Message);
                result.message += " - Error : " + ex.Message;
            }
            return result;
        }

        public QvDataContractResponse getInfo(QvBigQueryConnection connection) {
            return new Info() { qMessage = "Connector for Big Query. Created: " + connection.createTime +" init: "+connection.initTime };
        }

        [DataContract]
        public class QvDataContractGoogleBuckets : QvDataContractResponse {
            [DataMember]
            public List<GoogleHelper.GoogleBucket> GoogleBuckets { get; set; }
        }

        [DataContract]
        public class QvDataContractGoogleProjects : QvDataContractResponse {
            [DataMember]
            public List<GoogleHelper.GoogleItem> Projects { get; set; }
        }

        [DataContract]
        public class QvDataContractGoogleDatasets : QvDataContractResponse {
            [DataMember]
            public List<GoogleHelper.GoogleItem> Datasets { get; set; }
        }

        [DataContract]
        public class QvDataContractGoogleTables : QvDataContractResponse {
            [DataMember]
            public List<GoogleHelper.GoogleItem> Tables { get; set; }
        }

        [DataContract]
        public class QvDataContractGoogleFields : QvDataContractResponse {
            [DataMember]
            public List<GoogleHelper.GoogleItem> Fields { get; set; }
        }

        [DataContract]
        internal class VerifyCredentialsResult : QvDataContractResponse {

            public VerifyCredentialsResult(bool access, string message) {
                this.access = access;
                this.message = message;
            }

            public VerifyCredentialsResult() {
            }

            [DataMember]
            public bool access { get; set; }
            [DataMember]
            public string message { get; set; }

        }

        /// <summary>
        /// The password check ignores case, so "Password" or "PASSWORD" is refused too and the
        /// stored key is never read. Any exception from the lookup, not only a missing key, becomes
        /// the "Not found" reply.
        /// </summary>
        public  QvDataContractResponse getConnectionParameter(QvBigQueryConnection connection, string parameterName) {
            string pValue = null;
            if (parameterName.Equals("password", StringComparison.OrdinalIgnoreCase)) {
                pValue = "Password can't be retrieved only set";
            } else {
                try {
                     pValue = BigQueryConnectorHelper.GetMParameterValue(connection, parameterName);
                }
                catch {
                    QlikHelper.QlikError("Failed to find " + parameterName + " in connection");
                    pValue = "Not found, check name";
                }
            }
            return new Info() { qMessage = pValue };

        }

        public QvDataContractResponse getCSVLoaderScript(QvBigQueryConnection connection) {
            // The script is read from the connector's own folder on each request, so edits to the
            // file take effect without a restart.
            string csvLoaderPath = QlikHelper.GetConnectorPath() + "/BigQueryCSVLoder.qvs";
            string cachePath = BigQueryConnectorHelper.GetMParameterValue(connection, "qlikFolderConnection");
            if (File.Exists(csvLoaderPath)) {
                string text = File.ReadAllText(csvLoaderPath);
                // String.Replace substitutes every occurrence of the placeholder. If cachePath is
                // null, the placeholder is simply removed.
                text = text.Replace("%%BigQueryCSVCache%%", cachePath);
                return new Message() { qMessage =text,type="success"};
            } else {
                return new Message() { qMessage = "No script found at "+csvLoaderPath+", check connector", type = "Error" }; 
            }
        }

        public QvDataContractResponse getProjects(QvBigQueryConnection connection) {
            
            QlikHelper.QlikLog("Getting prjects");
            List<GoogleHelper.GoogleItem> projects = connection.GetProjects();
            // An empty project list becomes an Error message; only a non-empty list is wrapped in
            // QvDataContractGoogleProjects.
            if (projects.Count == 0) {
                return new Message() { qMessage = "No buckets, check datasource", type = "Error" };
            }

            return new QvDataContractGoogleProjects() { Projects = projects };
        }

        public QvDataContractResponse getDatasets(QvBigQueryConnection connection, string projectID) {

            QlikHelper.QlikLog("Getting datasets with project id " + projectID);
            List<GoogleHelper.GoogleItem> datasets = connection.GetDatasets(projectID);
            // Same rule as getProjects: no datasets yields an Error message instead of an empty
            // list.
            if (datasets.Count == 0) {
                return new Message() { qMessage = "No datasets, check datasource", type = "Error" };
            }

            return new QvDataContractGoogleDatasets() { Datasets = datasets };
        }

        public QvDataContractResponse getTables(QvBigQueryConnection connection, string projectID, string datasetID) {

            QlikHelper.QlikLog("Getting tables with dataset id " + datasetID);
            List<GoogleHelper.GoogleItem> tables = connection.GetTables(projectID,datasetID);
            // An empty table list for the project and dataset pair is reported as an Error
            // message.
            if (tables.Count == 0) {
                return new Message() { qMessage = "No tables, check datasource", type = "Error" };
            }

            return new QvDataContractGoogleTables() { Tables = tables };
        }

        public QvDataContractResponse getFields(QvBigQueryConnection connection, string projectID, string datasetID, string tableID) {

            QlikHelper.QlikLog("Getting fields with table id " + tableID);
            List<GoogleHelper.GoogleItem> fields = connection.GetFields(projectID,datasetID,tableID);
            // An empty field list for the table is reported as an Error message rather than an
            // empty list.
            if (fields.Count == 0) {
                return new Message() { qMessage = "No fields, check datasource", type = "Error" };
            }

            return new QvDataContractGoogleFields() { Fields = fields };
        }

        public QvDataContractResponse TestConnection(string serviceAccountName, string serviceAccountKey, string projectID, string cacheDataSetID, string bucketID, QvBigQueryConnection connection, string connectorServiceAccountKey) {

            // Null and empty keys are treated alike. When the user leaves the key blank, the key
            // already saved as the connection's password is tested instead.
            if (serviceAccountKey == null || serviceAccountKey.Equals(String.Empty)) {
                serviceAccountKey = connectorServiceAccountKey;
            }
            return GoogleHelper.TestCredentials(serviceAccountKey, projectID, cacheDataSetID, bucketID);
        }

        string MparametersToString(QvxConnection connection) {
            return QlikHelper.MparametersToString(connection.MParameters);
        }

        /// <summary>
        /// Builds a new dictionary and leaves the caller's untouched. The key match ignores case,
        /// so "Password" is dropped too, and a null input passes through as null.
        /// </summary>
        private static Dictionary<string, string> WithoutPassword(Dictionary<string, string> parameters) {
            if (parameters == null) {
                return null;
            }
            return parameters.Where(p => !p.Key.Equals("password", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(p => p.Key, p => p.Value);
        }

        QvBigQueryConnection ConfigureConnection(QvxConnection qvxConnection) {
            // The as cast leaves connection null when qvxConnection is not a QvBigQueryConnection.
            QvBigQueryConnection connection = qvxConnection as QvBigQueryConnection;
            String password;
            // The MParameters null check comes first and short-circuits the rest. Credentials are
            // built only while googleCrednetials is null, so a later change to the password on the
            // same connection does not rebuild them.
            if (connection.MParameters != null && connection.MParameters.TryGetValue("password", out password) &&
                    password.Length > 0 && connection.googleCrednetials == null) {
                QlikHelper.QlikLog("Setting Google Credentials from Qlik");
                connection.googleCrednetials = GoogleHelper.GetCredentialFromJson(password);
                QlikHelper.QlikLog("Google Credentials sat");
            }
            return connection;
        }

        [DataContract]
        internal class Message : Info {
            [DataMember]
            public String type { get; set; }
        }
    }
}
