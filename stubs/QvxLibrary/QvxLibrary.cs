// Stand-in for the analytics host's connector SDK (namespace QlikView.Qvx.QvxLibrary), which no
// registry serves. It holds only the members the connector calls. The host's pipes can't be had
// here, so QvxServer.Run serves a plain line protocol on standard input and output instead.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace QlikView.Qvx.QvxLibrary
{
    public enum QvxLogFacility { Application }

    public enum QvxLogSeverity { Error, Notice, Debug }

    public enum QvxFieldType { QVX_TEXT, QVX_SIGNED_INTEGER, QVX_IEEE_REAL }

    public enum QvxNullRepresentation { QVX_NULL_FLAG_SUPPRESS_DATA }

    public enum FieldAttrType { ASCII, INTEGER, REAL }

    /// <summary>
    /// Writes the log to standard error, since standard output carries the answers to the host.
    /// </summary>
    public static class QvxLog
    {
        private static bool logEnabled = true;
        private static bool debugEnabled = false;

        public static void SetLogLevels(bool enableLog, bool enableDebug)
        {
            logEnabled = enableLog;
            debugEnabled = enableDebug;
        }

        public static void Log(QvxLogFacility facility, QvxLogSeverity severity, string text)
        {
            if (logEnabled && (severity != QvxLogSeverity.Debug || debugEnabled))
            {
                Console.Error.WriteLine(DateTime.Now.ToString("s") + " " + facility + " " + severity + ": " + text);
            }
        }
    }

    public class QvxField
    {
        /// <summary>
        /// Only the name is kept; the type, null representation and attribute are ignored here,
        /// while the host's SDK uses them for the field's data format.
        /// </summary>
        public QvxField(string fieldName, QvxFieldType type, QvxNullRepresentation nullRepresentation, FieldAttrType attribute)
        {
            FieldName = fieldName;
        }

        public string FieldName { get; private set; }
    }

    /// <summary>
    /// One row of a table, its values looked up by field.
    /// </summary>
    public class QvxDataRow
    {
        private readonly Dictionary<QvxField, object> values = new Dictionary<QvxField, object>();

        public object this[QvxField field]
        {
            get
            {
                object value;
                return values.TryGetValue(field, out value) ? value : null;
            }
            set { values[field] = value; }
        }
    }

    public class QvxTable
    {
        public delegate IEnumerable<QvxDataRow> GetRowsHandler();

        public string TableName { get; set; }
        public QvxField[] Fields { get; set; }
        public GetRowsHandler GetRows { get; set; }
    }

    public class QvxDataTable
    {
        public QvxDataTable(QvxTable table)
        {
            Table = table;
        }

        public QvxTable Table { get; private set; }
    }

    [DataContract]
    public class QvDataContractResponse
    {
    }

    [DataContract]
    public class Info : QvDataContractResponse
    {
        [DataMember]
        public string qMessage { get; set; }
    }

    public abstract class QvxConnection
    {
        public Dictionary<string, string> MParameters { get; set; }
        public List<QvxTable> MTables { get; set; }

        public abstract void Init();

        public virtual QvxDataTable ExtractQuery(string query, List<QvxTable> tables)
        {
            return null;
        }
    }

    public abstract class QvxServer
    {
        public abstract QvxConnection CreateConnection();

        public virtual string CreateConnectionString()
        {
            return "";
        }

        public virtual string CreateSelectStatement()
        {
            return "";
        }

        public virtual string HandleJsonRequest(string method, string[] userParameters, QvxConnection connection)
        {
            return "";
        }

        /// <summary>
        /// DataContract JSON of the response's own type, so the members of subclasses appear.
        /// </summary>
        public string ToJson(QvDataContractResponse response)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(response.GetType());
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, response);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Serves the host's requests, one a line on standard input with tab-separated fields, one
        /// answer on standard output, until the input ends: CONNECT, JSON, EXECUTE,
        /// CONNECTIONSTRING and SELECTSTATEMENT.
        /// </summary>
        public void Run(string parentString, string appName)
        {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "Run " + parentString + " " + appName);
            QvxConnection connection = null;
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string[] fields = line.Split('\t');
                try
                {
                    switch (fields[0])
                    {
                        case "CONNECT":
                            connection = CreateConnection();
                            connection.MParameters = ParseConnectionString(fields.Length > 1 ? fields[1] : "");
                            connection.Init();
                            Console.WriteLine("OK");
                            break;
                        case "JSON":
                            Console.WriteLine(HandleJsonRequest(fields[1], fields.Skip(2).ToArray(), connection));
                            break;
                        case "EXECUTE":
                            WriteTable(connection.ExtractQuery(fields[1], connection.MTables));
                            break;
                        case "CONNECTIONSTRING":
                            Console.WriteLine(CreateConnectionString());
                            break;
                        case "SELECTSTATEMENT":
                            Console.WriteLine(CreateSelectStatement());
                            break;
                        default:
                            Console.WriteLine("ERROR unknown request " + fields[0]);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ERROR " + ex.Message);
                }
            }
        }

        private static Dictionary<string, string> ParseConnectionString(string connectionString)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            foreach (string pair in connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] keyValue = pair.Split(new[] { '=' }, 2);
                parameters[keyValue[0]] = keyValue.Length > 1 ? keyValue[1] : "";
            }
            return parameters;
        }

        private static void WriteTable(QvxDataTable dataTable)
        {
            if (dataTable == null || dataTable.Table == null)
            {
                Console.WriteLine("No table returned");
                return;
            }
            QvxTable table = dataTable.Table;
            Console.WriteLine(table.TableName);
            Console.WriteLine(string.Join("\t", table.Fields.Select(field => field.FieldName)));
            foreach (QvxDataRow row in table.GetRows())
            {
                Console.WriteLine(string.Join("\t", table.Fields.Select(field => Convert.ToString(row[field], CultureInfo.InvariantCulture))));
            }
            Console.WriteLine();
        }
    }
}
