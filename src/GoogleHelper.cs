using Avro;
using Avro.File;
using Avro.Generic;
using Google.Api.Gax;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Bigquery.v2.Data;
using Google.Cloud.BigQuery.V2;
using Google.Cloud.Storage.V1;
using QlikView.Qvx.QvxLibrary;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using StorageObject = Google.Apis.Storage.v1.Data.Object;

namespace BigQueryConnector
{
    /// <summary>
    /// Calls to Google: credentials, BigQuery listings and jobs, Cloud Storage objects and the Avro
    /// files exported there.
    /// </summary>
    internal static class GoogleHelper
    {
        /// <summary>
        /// A project, dataset, table or field as the host lists it.
        /// </summary>
        [DataContract]
        public class GoogleItem
        {
            [DataMember]
            public string Id { get; set; }
            [DataMember]
            public string Name { get; set; }
        }

        [DataContract]
        public class GoogleBucket
        {
            [DataMember]
            public string Id { get; set; }
            [DataMember]
            public string Name { get; set; }
        }

        /// <summary>
        /// The Qlik field for one Avro field, and its type for the values.
        /// </summary>
        public class QvxFieldConfiguration
        {
            public QvxField QvxField { get; set; }
            public QvxFieldType FieldType { get; set; }
        }

        public static GoogleCredential GetCredentialFromJson(string json)
        {
            return CredentialFactory.FromJson<ServiceAccountCredential>(json).ToGoogleCredential().CreateScoped("https://www.googleapis.com/auth/cloud-platform");
        }

        public static GoogleCredential GetCredentialFromPath(string path)
        {
            return GetCredentialFromJson(File.ReadAllText(path));
        }

        /// <summary>
        /// Every storage client is made here, so that STORAGE_EMULATOR_HOST, when set, points the
        /// connector at that storage service.
        /// </summary>
        public static StorageClient CreateStorageClient(GoogleCredential credential)
        {
            return new StorageClientBuilder { Credential = credential, EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.Build();
        }

        public static List<GoogleItem> GetProjects(GoogleCredential credential, string projectId)
        {
            using (BigQueryClient client = BigQueryClient.Create(projectId, credential))
            {
                return client.ListProjects().Select(project => new GoogleItem { Id = project.ProjectId, Name = project.FriendlyName }).ToList();
            }
        }

        public static List<GoogleItem> GetDatasets(GoogleCredential credential, string projectId)
        {
            using (BigQueryClient client = BigQueryClient.Create(projectId, credential))
            {
                return client.ListDatasets(projectId).Select(dataset => new GoogleItem { Id = dataset.Reference.DatasetId, Name = dataset.Reference.DatasetId }).ToList();
            }
        }

        public static List<GoogleItem> GetTables(GoogleCredential credential, string projectId, string datasetId)
        {
            using (BigQueryClient client = BigQueryClient.Create(projectId, credential))
            {
                return client.ListTables(projectId, datasetId).Select(table => new GoogleItem { Id = table.Reference.TableId, Name = table.Reference.TableId }).ToList();
            }
        }

        /// <summary>
        /// The fields of a table, each with its name as Id and its BigQuery type as Name.
        /// </summary>
        public static List<GoogleItem> GetFields(GoogleCredential credential, string projectId, string datasetId, string tableId)
        {
            using (BigQueryClient client = BigQueryClient.Create(projectId, credential))
            {
                return client.GetTable(projectId, datasetId, tableId).Schema.Fields.Select(field => new GoogleItem { Id = field.Name, Name = field.Type }).ToList();
            }
        }

        public static List<Google.Apis.Storage.v1.Data.Bucket> GetBuckets(GoogleCredential credential, string projectId)
        {
            using (StorageClient storageClient = CreateStorageClient(credential))
            {
                return storageClient.ListBuckets(projectId).ToList();
            }
        }

        public static List<GoogleBucket> ToGoogleBuckets(List<Google.Apis.Storage.v1.Data.Bucket> buckets)
        {
            return buckets.Select(bucket => new GoogleBucket { Id = bucket.Id, Name = bucket.Name }).ToList();
        }

        /// <summary>
        /// Downloads to a temporary name and moves the finished file to serverPath, so a file at
        /// serverPath is always complete.
        /// </summary>
        public static void DownloadObject(string serverPath, StorageClient storageClient, StorageObject storageObject)
        {
            string downloadPath = serverPath + ".download";
            using (FileStream file = File.Create(downloadPath))
            {
                storageClient.DownloadObject(storageObject, file);
            }
            File.Move(downloadPath, serverPath);
        }

        /// <summary>
        /// The object name with '/' as '_', such as Qlik_userID_20190621_110703_id000000000000.csv.
        /// </summary>
        public static string GetFileFromStorageObject(StorageObject storageObject)
        {
            return storageObject.Name.Replace('/', '_');
        }

        /// <summary>
        /// Access is true only when the key gives a token and both the cache dataset and the bucket
        /// are there; otherwise the message says what failed.
        /// </summary>
        public static QvBigQueryServer.VerifyCredentialsResult TestCredentials(string serviceAccountKey, string projectId, string cacheDataSetId, string bucketId)
        {
            try
            {
                GoogleCredential credential = GetCredentialFromJson(serviceAccountKey);
                if (!VerifyCredentials(credential))
                {
                    return new QvBigQueryServer.VerifyCredentialsResult(false, "Credentials Invalid! The key gave no access token");
                }
                using (BigQueryClient client = BigQueryClient.Create(projectId, credential))
                {
                    client.GetDataset(projectId, cacheDataSetId);
                }
                using (StorageClient storageClient = CreateStorageClient(credential))
                {
                    storageClient.GetBucket(bucketId);
                }
                return new QvBigQueryServer.VerifyCredentialsResult(true, "Credentials OK!");
            }
            catch (Exception ex)
            {
                QlikHelper.QlikError("Credentials test failed: " + ex.Message);
                return new QvBigQueryServer.VerifyCredentialsResult(false, "Credentials Invalid! - Error : " + ex.Message);
            }
        }

        /// <summary>
        /// True when the credential gives an access token.
        /// </summary>
        public static bool VerifyCredentials(GoogleCredential credential)
        {
            return !string.IsNullOrEmpty(credential.UnderlyingCredential.GetAccessTokenForRequestAsync().Result);
        }

        public static TableReference CreateTableReference(string datasetId, string tableId, string projectId)
        {
            return new TableReference { DatasetId = datasetId, TableId = tableId, ProjectId = projectId };
        }

        /// <summary>
        /// Starts a job that runs the query into the destination table.
        /// </summary>
        public static BigQueryJob FillTableJob(BigQueryClient client, string query, TableReference destination, bool useLegacySql, bool useQueryCache)
        {
            return client.CreateQueryJob(query, null, new QueryOptions { DestinationTable = destination, UseLegacySql = useLegacySql, UseQueryCache = useQueryCache });
        }

        /// <summary>
        /// Starts a job that exports the table to the uri; compression asks for Deflate.
        /// </summary>
        public static BigQueryJob ExtractToCloudStorageJob(BigQueryClient client, TableReference table, string destinationUri, FileFormat fileFormat, bool compression)
        {
            return client.CreateExtractJob(table, destinationUri, new CreateExtractJobOptions { DestinationFormat = fileFormat, Compression = compression ? CompressionType.Deflate : CompressionType.None });
        }

        /// <summary>
        /// Deletes the objects under basePath/connectorName/ that are older than hours.
        /// </summary>
        public static void CleanCacheBucket(GoogleCredential credential, string bucket, string basePath, string connectorName, int hours)
        {
            DateTimeOffset limit = DateTimeOffset.UtcNow.AddHours(-hours);
            using (StorageClient storageClient = CreateStorageClient(credential))
            {
                foreach (StorageObject storageObject in storageClient.ListObjects(bucket, basePath + "/" + connectorName + "/").ToList())
                {
                    if (storageObject.UpdatedDateTimeOffset < limit)
                    {
                        QlikHelper.QlikLog("Deleting old cache object " + storageObject.Name);
                        storageClient.DeleteObject(storageObject);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the files in the folder and its sub-folders that are older than hours.
        /// </summary>
        public static void CleanLocalCache(string folder, int hours)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            DateTime limit = DateTime.UtcNow.AddHours(-hours);
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                if (File.GetLastWriteTimeUtc(file) < limit)
                {
                    QlikHelper.QlikLog("Deleting old cache file " + file);
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// The field layout of an Avro object, read from its schema.
        /// </summary>
        public static List<QvxFieldConfiguration> GetFieldAvroObject(GoogleCredential credential, StorageObject storageObject)
        {
            using (StorageClient storageClient = CreateStorageClient(credential))
            {
                return GetFieldConfiguration(DownloadToMemory(storageClient, storageObject));
            }
        }

        /// <summary>
        /// The rows of the Avro objects in their order, reading at most maxTasks objects at once.
        /// </summary>
        public static IEnumerable<QvxDataRow> HandleAvroObjectParallel(GoogleCredential credential, List<StorageObject> storageObjects, List<QvxFieldConfiguration> configuration, int maxTasks)
        {
            using (StorageClient storageClient = CreateStorageClient(credential))
            {
                foreach (QvxDataRow row in storageObjects.AsParallel().AsOrdered().WithDegreeOfParallelism(maxTasks)
                    .SelectMany(storageObject => ReadAvroRows(DownloadToMemory(storageClient, storageObject), configuration)))
                {
                    yield return row;
                }
            }
        }

        public static IEnumerable<QvxDataRow> HandleAvroFile(string path)
        {
            return HandleAvroFileParallel(new string[] { path }, 1);
        }

        /// <summary>
        /// The rows of the Avro files in their order, reading at most maxTasks files at once; the
        /// field layout is read from the first file.
        /// </summary>
        public static IEnumerable<QvxDataRow> HandleAvroFileParallel(string[] paths, int maxTasks)
        {
            List<QvxFieldConfiguration> configuration = GetFieldConfiguration(File.OpenRead(paths[0]));
            return paths.AsParallel().AsOrdered().WithDegreeOfParallelism(maxTasks)
                .SelectMany(path => ReadAvroRows(File.OpenRead(path), configuration));
        }

        private static MemoryStream DownloadToMemory(StorageClient storageClient, StorageObject storageObject)
        {
            MemoryStream stream = new MemoryStream();
            storageClient.DownloadObject(storageObject, stream);
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Integer Avro types become integer fields, floating ones real fields, all else text.
        /// </summary>
        private static List<QvxFieldConfiguration> GetFieldConfiguration(Stream avroStream)
        {
            using (IFileReader<GenericRecord> reader = DataFileReader<GenericRecord>.OpenReader(avroStream))
            {
                List<QvxFieldConfiguration> configuration = new List<QvxFieldConfiguration>();
                foreach (Field field in ((RecordSchema)reader.GetSchema()).Fields)
                {
                    Schema schema = field.Schema is UnionSchema ? ((UnionSchema)field.Schema).Schemas.First(s => s.Tag != Schema.Type.Null) : field.Schema;
                    QvxFieldConfiguration fieldConfiguration = new QvxFieldConfiguration { FieldType = QvxFieldType.QVX_TEXT };
                    FieldAttrType attribute = FieldAttrType.ASCII;
                    if (schema.Tag == Schema.Type.Long || schema.Tag == Schema.Type.Int)
                    {
                        fieldConfiguration.FieldType = QvxFieldType.QVX_SIGNED_INTEGER;
                        attribute = FieldAttrType.INTEGER;
                    }
                    else if (schema.Tag == Schema.Type.Double || schema.Tag == Schema.Type.Float)
                    {
                        fieldConfiguration.FieldType = QvxFieldType.QVX_IEEE_REAL;
                        attribute = FieldAttrType.REAL;
                    }
                    fieldConfiguration.QvxField = new QvxField(field.Name, fieldConfiguration.FieldType, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, attribute);
                    configuration.Add(fieldConfiguration);
                }
                return configuration;
            }
        }

        private static List<QvxDataRow> ReadAvroRows(Stream avroStream, List<QvxFieldConfiguration> configuration)
        {
            List<QvxDataRow> rows = new List<QvxDataRow>();
            using (IFileReader<GenericRecord> reader = DataFileReader<GenericRecord>.OpenReader(avroStream))
            {
                foreach (GenericRecord record in reader.NextEntries)
                {
                    QvxDataRow row = new QvxDataRow();
                    foreach (QvxFieldConfiguration fieldConfiguration in configuration)
                    {
                        object value = record[fieldConfiguration.QvxField.FieldName];
                        row[fieldConfiguration.QvxField] = fieldConfiguration.FieldType == QvxFieldType.QVX_TEXT && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : value;
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }
    }
}
