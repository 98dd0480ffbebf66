// Stand-in for the Google BigQuery client library (Google.Cloud.BigQuery.V2, Google.Apis.Bigquery.v2)
// and its service, neither of which is served here. It keeps the real library's names for the members
// the connector calls, and does the service's work itself on a SQLite warehouse named by the setting
// BIGQUERY_WAREHOUSE: each BigQuery table is a SQLite table named "project.dataset.table", and the
// table "datasets" (project, dataset) holds the datasets and so the projects. Extract jobs upload their
// files through the real Google.Cloud.Storage.V1 client, so STORAGE_EMULATOR_HOST applies to them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Avro;
using Avro.File;
using Avro.Generic;
using Google;
using Google.Api.Gax;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Bigquery.v2.Data;
using Google.Cloud.Storage.V1;
using Mono.Data.Sqlite;

namespace Google.Apis.Bigquery.v2.Data
{
    public class TableReference
    {
        public string ProjectId { get; set; }
        public string DatasetId { get; set; }
        public string TableId { get; set; }
    }

    public class DatasetReference
    {
        public string ProjectId { get; set; }
        public string DatasetId { get; set; }
    }

    public class TableSchema
    {
        public IList<TableFieldSchema> Fields { get; set; }
    }

    public class TableFieldSchema
    {
        public string Name { get; set; }
        public string Type { get; set; }
    }

    public class JobStatus
    {
        public IList<ErrorProto> Errors { get; set; }
    }

    public class ErrorProto
    {
        public string Message { get; set; }
    }
}

namespace Google.Cloud.BigQuery.V2
{
    public enum FileFormat { Csv, Avro }

    public enum CompressionType { None, Deflate }

    /// <summary>
    /// A query parameter; no caller passes any.
    /// </summary>
    public sealed class BigQueryParameter
    {
    }

    public sealed class QueryOptions
    {
        public TableReference DestinationTable { get; set; }
        public bool? UseLegacySql { get; set; }
        public bool? UseQueryCache { get; set; }
    }

    public sealed class CreateExtractJobOptions
    {
        public FileFormat? DestinationFormat { get; set; }
        public CompressionType? Compression { get; set; }
    }

    public sealed class CloudProject
    {
        public string ProjectId { get; internal set; }
        public string FriendlyName { get; internal set; }
    }

    public sealed class BigQueryDataset
    {
        public DatasetReference Reference { get; internal set; }
    }

    public sealed class BigQueryTable
    {
        public TableReference Reference { get; internal set; }
        public TableSchema Schema { get; internal set; }
    }

    public sealed class BigQueryJob
    {
        internal BigQueryJob(IList<ErrorProto> errors)
        {
            Status = new JobStatus { Errors = errors };
        }

        public JobStatus Status { get; private set; }

        /// <summary>
        /// The stand-in runs a job when it is created, so it is complete here.
        /// </summary>
        public BigQueryJob PollUntilCompleted()
        {
            return this;
        }
    }

    public class BigQueryClient : IDisposable
    {
        private readonly GoogleCredential credential;
        private readonly SqliteConnection warehouse;

        private BigQueryClient(GoogleCredential credential)
        {
            string path = Environment.GetEnvironmentVariable("BIGQUERY_WAREHOUSE");
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("BIGQUERY_WAREHOUSE names no warehouse database");
            }
            this.credential = credential;
            warehouse = new SqliteConnection("Data Source=" + path);
            warehouse.Open();
        }

        /// <summary>
        /// The projectId argument is ignored here, and the credential is used only for uploads made
        /// by extract jobs. The real client keeps projectId as its default project and
        /// authenticates every call with the credential. Unlike the real client, this stub throws
        /// when BIGQUERY_WAREHOUSE is unset.
        /// </summary>
        public static BigQueryClient Create(string projectId, GoogleCredential credential = null)
        {
            return new BigQueryClient(credential);
        }

        public void Dispose()
        {
            warehouse.Dispose();
        }

        public IEnumerable<CloudProject> ListProjects()
        {
            // FriendlyName is the project id here. The real service gives each project's own
            // friendly name and lists only the projects the credential can access.
            return Query("SELECT DISTINCT project FROM datasets ORDER BY project")
                .Select(row => new CloudProject { ProjectId = row[0], FriendlyName = row[0] }).ToList();
        }

        public IEnumerable<BigQueryDataset> ListDatasets(string projectId)
        {
            return Query("SELECT dataset FROM datasets WHERE project = @p0 ORDER BY dataset", projectId)
                .Select(row => new BigQueryDataset { Reference = new DatasetReference { ProjectId = projectId, DatasetId = row[0] } }).ToList();
        }

        public BigQueryDataset GetDataset(string projectId, string datasetId)
        {
            BigQueryDataset dataset = ListDatasets(projectId).FirstOrDefault(d => d.Reference.DatasetId == datasetId);
            if (dataset == null)
            {
                throw NotFound("Dataset " + projectId + ":" + datasetId);
            }
            return dataset;
        }

        public IEnumerable<BigQueryTable> ListTables(string projectId, string datasetId)
        {
            string prefix = projectId + "." + datasetId + ".";
            return Query("SELECT name FROM sqlite_master WHERE type = 'table' AND substr(name, 1, length(@p0)) = @p0 ORDER BY name", prefix)
                .Select(row => new BigQueryTable { Reference = new TableReference { ProjectId = projectId, DatasetId = datasetId, TableId = row[0].Substring(prefix.Length) } }).ToList();
        }

        public BigQueryTable GetTable(string projectId, string datasetId, string tableId)
        {
            TableReference reference = new TableReference { ProjectId = projectId, DatasetId = datasetId, TableId = tableId };
            List<TableFieldSchema> fields = Columns(reference);
            if (fields.Count == 0)
            {
                throw NotFound("Table " + Name(reference));
            }
            return new BigQueryTable { Reference = reference, Schema = new TableSchema { Fields = fields } };
        }

        /// <summary>
        /// Runs the SQL into the destination table; a failing SQL gives the job its errors.
        /// </summary>
        public BigQueryJob CreateQueryJob(string sql, IEnumerable<BigQueryParameter> parameters, QueryOptions options = null)
        {
            // This stub ignores the parameters, UseLegacySql and UseQueryCache, and it needs
            // options with a DestinationTable. A null options object throws here and is caught by
            // RunJob as a job error. The real client accepts null options and sends these settings
            // with the job.
            return RunJob(() => Query("CREATE TABLE " + Quote(Name(options.DestinationTable)) + " AS " + sql));
        }

        /// <summary>
        /// Writes the table to gs://bucket/prefix*.ext, the '*' numbered as BigQuery numbers export
        /// files: CSV with a header line, or an Avro container file.
        /// </summary>
        public BigQueryJob CreateExtractJob(TableReference tableReference, string destinationUri, CreateExtractJobOptions options = null)
        {
            return RunJob(() =>
            {
                string path = destinationUri.Substring("gs://".Length);
                string bucket = path.Substring(0, path.IndexOf('/'));
                // Every '*' becomes 000000000000, and all rows go into that single object. The
                // real service may split a large export across several numbered files.
                string objectName = path.Substring(bucket.Length + 1).Replace("*", "000000000000");
                List<TableFieldSchema> columns = Columns(tableReference);
                List<object[]> rows = ReadRows(tableReference, columns);
                byte[] file = options != null && options.DestinationFormat == FileFormat.Avro
                    ? WriteAvro(columns, rows, options.Compression == CompressionType.Deflate)
                    : WriteCsv(columns, rows);
                using (StorageClient storageClient = new StorageClientBuilder { Credential = credential, EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.Build())
                {
                    storageClient.UploadObject(bucket, objectName, null, new MemoryStream(file));
                }
            });
        }

        public void DeleteTable(TableReference tableReference)
        {
            // IF EXISTS makes deleting a missing table succeed silently. The real client throws a
            // not-found GoogleApiException instead.
            Query("DROP TABLE IF EXISTS " + Quote(Name(tableReference)));
        }

        private static BigQueryJob RunJob(Action work)
        {
            try
            {
                work();
                return new BigQueryJob(null);
            }
            catch (Exception ex)
            {
                return new BigQueryJob(new List<ErrorProto> { new ErrorProto { Message = ex.Message } });
            }
        }

        private List<TableFieldSchema> Columns(TableReference tableReference)
        {
            return Query("SELECT name, type FROM pragma_table_info(@p0)", Name(tableReference))
                .Select(row => new TableFieldSchema { Name = row[0], Type = ToBigQueryType(row[1]) }).ToList();
        }

        /// <summary>
        /// SQLite's own affinity rules: INT makes an integer, REAL, FLOA or DOUB a float.
        /// </summary>
        private static string ToBigQueryType(string declaredType)
        {
            string type = declaredType.ToUpperInvariant();
            if (type.Contains("INT"))
            {
                return "INTEGER";
            }
            return type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB") ? "FLOAT" : "STRING";
        }

        /// <summary>
        /// Each value as its column's type: a long, a double or a string.
        /// </summary>
        private List<object[]> ReadRows(TableReference tableReference, List<TableFieldSchema> columns)
        {
            List<object[]> rows = new List<object[]>();
            using (SqliteCommand command = new SqliteCommand("SELECT * FROM " + Quote(Name(tableReference)), warehouse))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    rows.Add(columns.Select((column, i) => reader.IsDBNull(i) ? null
                        : column.Type == "INTEGER" ? reader.GetInt64(i)
                        : column.Type == "FLOAT" ? (object)reader.GetDouble(i)
                        : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)).ToArray());
                }
            }
            return rows;
        }

        private List<string[]> Query(string sql, params string[] parameters)
        {
            List<string[]> rows = new List<string[]>();
            using (SqliteCommand command = new SqliteCommand(sql, warehouse))
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, parameters[i]);
                }
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)).ToArray());
                    }
                }
            }
            return rows;
        }

        private static byte[] WriteCsv(List<TableFieldSchema> columns, List<object[]> rows)
        {
            StringBuilder csv = new StringBuilder();
            csv.Append(string.Join(",", columns.Select(column => column.Name))).Append('\n');
            foreach (object[] row in rows)
            {
                csv.Append(string.Join(",", row.Select(CsvValue))).Append('\n');
            }
            return new UTF8Encoding(false).GetBytes(csv.ToString());
        }

        private static string CsvValue(object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Every field is a ["null", type] union: a string, long or double as the column's type.
        /// </summary>
        private static byte[] WriteAvro(List<TableFieldSchema> columns, List<object[]> rows, bool deflate)
        {
            string fields = string.Join(",", columns.Select(column =>
                "{\"name\":\"" + column.Name + "\",\"type\":[\"null\",\"" + (column.Type == "INTEGER" ? "long" : column.Type == "FLOAT" ? "double" : "string") + "\"]}"));
            RecordSchema schema = (RecordSchema)Schema.Parse("{\"type\":\"record\",\"name\":\"Root\",\"fields\":[" + fields + "]}");
            MemoryStream file = new MemoryStream();
            using (IFileWriter<GenericRecord> writer = DataFileWriter<GenericRecord>.OpenWriter(new GenericDatumWriter<GenericRecord>(schema), file, Codec.CreateCodec(deflate ? Codec.Type.Deflate : Codec.Type.Null)))
            {
                foreach (object[] row in rows)
                {
                    GenericRecord record = new GenericRecord(schema);
                    for (int i = 0; i < columns.Count; i++)
                    {
                        record.Add(columns[i].Name, row[i]);
                    }
                    writer.Append(record);
                }
            }
            return file.ToArray();
        }

        private static string Name(TableReference tableReference)
        {
            return tableReference.ProjectId + "." + tableReference.DatasetId + "." + tableReference.TableId;
        }

        private static string Quote(string identifier)
        {
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }

        private static GoogleApiException NotFound(string what)
        {
            return new GoogleApiException("bigquery", "Not found: " + what) { HttpStatusCode = HttpStatusCode.NotFound };
        }
    }
}
