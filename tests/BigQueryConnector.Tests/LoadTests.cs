using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;
using QlikView.Qvx.QvxLibrary;
using Xunit;

namespace BigQueryConnector.Tests
{
    /// <summary>
    /// The load jobs behind the licence check, started where Program.cs's harness starts them.
    /// </summary>
    [Collection("stand-ins")]
    public class LoadTests
    {
        private readonly StandIns standIns;

        public LoadTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        /// <summary>
        /// Starts from the fixture's parameters and applies extraParameters as name, value pairs,
        /// so Connection("maxTasks", "2") sets maxTasks to "2"; an odd count throws
        /// IndexOutOfRangeException on the last name. Init is not called here.
        /// </summary>
        private QvBigQueryConnection Connection(params string[] extraParameters)
        {
            Dictionary<string, string> parameters = standIns.Parameters();
            for (int i = 0; i < extraParameters.Length; i += 2)
            {
                parameters[extraParameters[i]] = extraParameters[i + 1];
            }
            return new QvBigQueryConnection() { MParameters = parameters };
        }

        private static string Single(QvxTable table)
        {
            // Gives the first field's value in the table's only row; Single throws when the table
            // has no rows or more than one.
            return (string)table.GetRows().Single()[table.Fields[0]];
        }

        [Fact]
        public void Avro_load_streams_typed_rows_and_drops_the_temporary_table()
        {
            // Compression is requested here, so the export file checked below should name Avro's
            // deflate codec in its header.
            QvxTable table = Connection("useCompression", "true", "maxTasks", "2").ExecuteExtractQuery(StandIns.Query, null, QvBigQueryConnection.ConnectorMode.AVRO);

            Assert.Equal(new[] { "invoice_no", "quantity", "unit_price" }, table.Fields.Select(field => field.FieldName));
            List<object[]> rows = table.GetRows().Select(row => table.Fields.Select(field => row[field]).ToArray()).ToList();
            Assert.Equal(5, rows.Count);
            // Rows come back typed, with invoice_no as a string, quantity as long and unit_price
            // as double, so boxed equality needs 6L and 2.55 exactly.
            Assert.Equal(new object[] { "536365", 6L, 2.55 }, rows[0]);
            Assert.Equal(new object[] { "536367", 32L, 1.69 }, rows[3]);
            // The export lands in the bucket under Qlik/QlikBigQueryConName and must be the only
            // file there ending in 000000000000.avro.
            string export = Directory.GetFiles(Path.Combine(standIns.BucketFolder, "Qlik", "QlikBigQueryConName"), "*000000000000.avro").Single();
            Assert.Contains("deflate", Encoding.ASCII.GetString(File.ReadAllBytes(export)));
            // Removed from the shared bucket folder, since a second match would make the Single
            // lookup above fail.
            File.Delete(export);
            using (SqliteConnection warehouse = new SqliteConnection("Data Source=" + standIns.Warehouse))
            {
                warehouse.Open();
                // SQLite's count(*) comes back as long, hence 0L. In LIKE the underscore matches
                // any one character, so this counts every table or index whose name holds "Qlik"
                // followed by at least one character, and none may survive the load.
                Assert.Equal(0L, new SqliteCommand("SELECT count(*) FROM sqlite_master WHERE name LIKE '%Qlik_%'", warehouse).ExecuteScalar());
            }
            // A maxTasks value that is not a number still loads all five rows.
            QvxTable withoutMaxTasks = Connection("maxTasks", "all").ExecuteExtractQuery(StandIns.Query, null, QvBigQueryConnection.ConnectorMode.AVRO);
            Assert.Equal(5, withoutMaxTasks.GetRows().Count());
        }

        [Fact]
        public void Csv_load_downloads_files_for_await_delete_and_finish()
        {
            QvBigQueryConnection connection = Connection();
            QvxTable table = connection.ExecuteExtractQuery(StandIns.Query, null, QvBigQueryConnection.ConnectorMode.CSV);

            // In CSV mode the table holds one row describing the download: field 0 is the local
            // path, field 1 the path relative to the cache folder, field 2 the file name and field
            // 3 the query's id.
            QvxDataRow row = table.GetRows().Single();
            string serverPath = (string)row[table.Fields[0]];
            string fileName = (string)row[table.Fields[2]];
            string queryUniqueID = (string)row[table.Fields[3]];
            // With id abc and file Qlik_QlikBigQueryConName_x.csv, field 0 is the cache folder
            // followed by /abc/Qlik_QlikBigQueryConName_x.csv, and field 1 is
            // /abc/Qlik_QlikBigQueryConName_x.csv.
            Assert.Equal(standIns.CacheFolder + "/" + queryUniqueID + "/" + fileName, serverPath);
            Assert.Equal("/" + queryUniqueID + "/" + fileName, row[table.Fields[1]]);
            Assert.StartsWith("Qlik_QlikBigQueryConName_", fileName);

            // A second query, differing only by an added constant column, gives a second download,
            // and its relative path is awaited below.
            QvxTable otherTable = Connection().ExecuteExtractQuery(StandIns.Query.Replace("invoice_no,", "invoice_no, 1 AS other,"), null, QvBigQueryConnection.ConnectorMode.CSV);
            string otherQlikPath = (string)otherTable.GetRows().Single()[otherTable.Fields[1]];
            // AWAIT accepts either a full local path or a cache-relative one, resolving the latter
            // under the cache folder, and in both cases answers with the full local path.
            Assert.Equal(serverPath, Single(BigQueryConnectorHelper.AwaitFile("SELECT AWAIT " + serverPath, QvBigQueryConnection.donwloadCSVFiles, 100, 50)));
            Assert.Equal(standIns.CacheFolder + otherQlikPath, Single(BigQueryConnectorHelper.AwaitFile("SELECT AWAIT " + otherQlikPath, QvBigQueryConnection.donwloadCSVFiles, 100, 50)));
            Assert.Equal(serverPath, Single(BigQueryConnectorHelper.AwaitFile("SELECT AWAIT " + row[table.Fields[1]], QvBigQueryConnection.donwloadCSVFiles, 100, 50)));
            string[] lines = File.ReadAllLines(serverPath);
            Assert.Equal(new[] { "invoice_no,quantity,unit_price", "536365,6,2.55" }, lines.Take(2));
            // Six lines: the header and the query's five rows.
            Assert.Equal(6, lines.Length);
            // Waits up to five seconds for no .csv object to remain anywhere in the bucket folder.
            Assert.True(SpinWait.SpinUntil(() => !Directory.EnumerateFiles(standIns.BucketFolder, "*.csv", SearchOption.AllDirectories).Any(), 5000));

            // DELETE removes one local file. FINISH then removes the whole query folder and
            // answers OK, and a second FINISH for the same id answers ERROR.
            BigQueryConnectorHelper.DeleteFileFromQuery("SELECT DELETE " + serverPath);
            Assert.False(File.Exists(serverPath));
            Assert.Equal("OK", Single(BigQueryConnectorHelper.FinishLoad(connection, "SELECT FINISH " + queryUniqueID)));
            Assert.False(Directory.Exists(Path.Combine(standIns.CacheFolder, queryUniqueID)));
            Assert.Equal("ERROR", Single(BigQueryConnectorHelper.FinishLoad(connection, "SELECT FINISH " + queryUniqueID)));
        }

        [Fact]
        public void Housekeeping_deletes_only_cache_older_than_the_policy()
        {
            // Files go under this connection's user folder in the bucket, under another user's
            // folder, and into the local cache, each either two hours or zero hours old.
            string userFolder = Path.Combine(standIns.BucketFolder, "Qlik", "QlikBigQueryConName");
            string oldObject = CreateFile(Path.Combine(userFolder, "old.avro"), 2);
            string youngObject = CreateFile(Path.Combine(userFolder, "young.avro"), 0);
            string otherUsersObject = CreateFile(Path.Combine(standIns.BucketFolder, "Qlik", "OtherUser", "old.avro"), 2);
            string oldFile = CreateFile(Path.Combine(standIns.CacheFolder, "oldQuery", "old.csv"), 2);
            string youngFile = CreateFile(Path.Combine(standIns.CacheFolder, "youngQuery", "young.csv"), 0);

            // With a one-hour policy, only the two-hour-old files of this user and of the local
            // cache go. The other user's file stays although it is two hours old.
            Connection("deletePolicyInhours", "1", "bucketCleanup", "100", "localCleanup", "100").ExecuteExtractQuery(StandIns.Query, null, QvBigQueryConnection.ConnectorMode.CSV);

            Assert.False(File.Exists(oldObject));
            Assert.True(File.Exists(youngObject));
            Assert.True(File.Exists(otherUsersObject));
            Assert.False(File.Exists(oldFile));
            Assert.True(File.Exists(youngFile));

            // A policy that is not a number must not delete the fresh files either.
            Connection("deletePolicyInhours", "week", "bucketCleanup", "100", "localCleanup", "100").ExecuteExtractQuery(StandIns.Query.Replace("invoice_no,", "invoice_no, 2 AS other,"), null, QvBigQueryConnection.ConnectorMode.CSV);
            Assert.True(File.Exists(youngObject));
            Assert.True(File.Exists(youngFile));
        }

        /// <summary>
        /// Backdates the write time, so hoursOld 2 makes the file two hours old, past a one-hour
        /// policy.
        /// </summary>
        private static string CreateFile(string path, int hoursOld)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "cached");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-hoursOld));
            return path;
        }

        [Theory]
        [InlineData("SELECT QUERY SELECT 1 AS one PROJECT demo-project", "Options is not defined in query")]
        [InlineData("SELECT SELECT 1 AS one PROJECT demo-project OPTIONS USE_BIGQUERY_CACHE TRUE", "missing keyword QUERY")]
        [InlineData("SELECT QUERY SELECT 1 AS one OPTIONS USE_BIGQUERY_CACHE TRUE", "missing keyword PROJECT")]
        [InlineData("SELECT QUERY SELECT * FROM `demo-project.500K_retail_demo_data.no_such_table` PROJECT demo-project OPTIONS USE_BIGQUERY_CACHE TRUE", "BigQuery Job Failed with 1 errors")]
        public void Faulty_queries_fail_with_the_connectors_message(string query, string message)
        {
            // ThrowsAny accepts any exception type, so only the message text is checked. Each case
            // drops one of the QUERY, PROJECT or OPTIONS keywords, or names a table the warehouse
            // lacks.
            Exception error = Assert.ThrowsAny<Exception>(() => Connection().ExecuteExtractQuery(query, null, QvBigQueryConnection.ConnectorMode.AVRO));
            Assert.Contains(message, error.Message);
        }

        [Fact]
        public void Debug_harness_without_arguments_loads_the_demo_query()
        {
            string folder = Path.Combine(standIns.Folder, "Harness");
            Directory.CreateDirectory(folder);
            // On Unix, where mono runs, this backslashed path is not rooted and holds no
            // separator, so Path.Combine makes it a single file name inside folder. A relative
            // open of that exact string from the working folder then finds the copied key.
            File.Copy("demo-project-credentials.json", Path.Combine(folder, @"C:\Users\developer\Source\BigQueryConnector\BigQueryConnector\demo-project-credentials.json"));
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(QvBigQueryConnection).Assembly.Location + "\"")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // Standard output is read to its end before WaitForExit, so a full pipe can't stall
            // the child while the test waits.
            using (Process harness = Process.Start(start))
            {
                string output = harness.StandardOutput.ReadToEnd();
                harness.WaitForExit();
                Assert.Contains("Records 1 loaded", output);
            }
        }
    }
}
