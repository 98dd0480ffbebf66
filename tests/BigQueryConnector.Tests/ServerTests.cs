/*
 * Checks QvBigQueryServer as the host would drive it: through HandleJsonRequest on freshly made
 * connections, through the line protocol of the stub's Run, and through QlikHelper.VerifyLicense
 * on a licence file. Each JSON call builds a new server and connection from the StandIns
 * parameters, so one test's requests never see another's connection. Expected answers are compared
 * as exact JSON text, so member order and the serializer's escaping matter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QlikView.Qvx.QvxLibrary;
using Xunit;

namespace BigQueryConnector.Tests
{
    /// <summary>
    /// The host's part: the connection, its JSON requests and the licence in front of the load.
    /// </summary>
    [Collection("stand-ins")]
    public class ServerTests
    {
        private readonly StandIns standIns;

        public ServerTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        /// <summary>
        /// Follows the same order as the stub's CONNECT: parameters are set before Init, and then
        /// the request runs on that connection.
        /// </summary>
        private string Json(Dictionary<string, string> parameters, string method, params string[] userParameters)
        {
            QvBigQueryServer server = new QvBigQueryServer();
            QvxConnection connection = server.CreateConnection();
            connection.MParameters = parameters;
            connection.Init();
            return server.HandleJsonRequest(method, userParameters, connection);
        }

        private string Json(string method, params string[] userParameters)
        {
            return Json(standIns.Parameters(), method, userParameters);
        }

        [Fact]
        public void Run_connects_and_answers_the_hosts_requests_without_a_licence_no_table()
        {
            // Joined as key=value pairs separated by ';', which the stub's parser splits back on
            // ';' and on the first '='.
            string connectionString = string.Join(";", standIns.Parameters().Select(p => p.Key + "=" + p.Value));
            // One request per line, with fields split by tabs: CONNECT, two JSON requests, the
            // connection string, the select statement, and an EXECUTE of the load query.
            string requests = "CONNECT\t" + connectionString + "\nJSON\tgetInfo\nJSON\tgetConnectionParameter\tuserID\nCONNECTIONSTRING\nSELECTSTATEMENT\nEXECUTE\t" + StandIns.Query + "\n";
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            StringWriter answers = new StringWriter();
            // Console input and output are swapped for Run and restored in finally, so later tests
            // write to the real console even if Run throws.
            try
            {
                Console.SetIn(new StringReader(requests));
                Console.SetOut(answers);
                new QvBigQueryServer().Run("parent", "app");
            }
            finally
            {
                Console.SetIn(input);
                Console.SetOut(output);
            }
            // WriteLine may end lines with \r\n, so the answers are split on \n and each line is
            // stripped of \r.
            string[] lines = answers.ToString().Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
            // One answer per request, in order: OK for CONNECT, getInfo's message, the stored
            // userID, the connection string, an empty select statement, and "No table returned",
            // since EXECUTE yields no table here, which the test's name ties to the missing
            // licence.
            Assert.Equal("OK", lines[0]);
            Assert.Matches("^\\{\"qMessage\":\"Connector for Big Query. Created: .+ init: .+\"\\}$", lines[1]);
            Assert.DoesNotContain("no init", lines[1]);
            Assert.Equal("{\"qMessage\":\"QlikBigQueryConName\"}", lines[2]);
            Assert.Equal("Server=localhost", lines[3]);
            Assert.Equal("", lines[4]);
            Assert.Equal("No table returned", lines[5]);
        }

        [Theory]
        [InlineData("getProjects", new string[0], "{\"Projects\":[{\"Id\":\"demo-cache\",\"Name\":\"demo-cache\"},{\"Id\":\"demo-project\",\"Name\":\"demo-project\"}]}")]
        [InlineData("getDatasets", new[] { "demo-project" }, "{\"Datasets\":[{\"Id\":\"500K_retail_demo_data\",\"Name\":\"500K_retail_demo_data\"}]}")]
        [InlineData("getTables", new[] { "demo-project", "500K_retail_demo_data" }, "{\"Tables\":[{\"Id\":\"invoice_line\",\"Name\":\"invoice_line\"}]}")]
        [InlineData("getFields", new[] { "demo-project", "500K_retail_demo_data", "invoice_line" }, "{\"Fields\":[{\"Id\":\"invoice_no\",\"Name\":\"STRING\"},{\"Id\":\"stock_code\",\"Name\":\"STRING\"},{\"Id\":\"description\",\"Name\":\"STRING\"},{\"Id\":\"quantity\",\"Name\":\"INTEGER\"},{\"Id\":\"unit_price\",\"Name\":\"FLOAT\"}]}")]
        [InlineData("getTables", new[] { "demo-project", "no_such_dataset" }, "{\"qMessage\":\"No tables, check datasource\",\"type\":\"Error\"}")]
        public void Browsing_lists_what_the_warehouse_holds(string method, string[] userParameters, string expected)
        {
            Assert.Equal(expected, Json(method, userParameters));
        }

        [Theory]
        [InlineData("", "cache_dataset", "cache_data_bucket", "{\"access\":true,\"message\":\"Credentials OK!\"}")]
        [InlineData("{}", "cache_dataset", "cache_data_bucket", "\"access\":false")]
        [InlineData("", "no_such_dataset", "cache_data_bucket", "Dataset demo-cache:no_such_dataset")]
        [InlineData("", "cache_dataset", "no_such_bucket", "No such bucket: no_such_bucket")]
        public void TestConnection_grants_access_only_with_a_key_dataset_and_bucket(string key, string dataset, string bucket, string expected)
        {
            // testConnection takes the account, a key, the project, the dataset and the bucket. An
            // empty key passes while "{}" is refused, and a missing dataset or bucket is named in
            // the answer.
            string answer = Json("testConnection", "account", key, "demo-cache", dataset, bucket);
            Assert.Contains(expected, answer);
            // Access must be granted exactly in the row whose expected text holds "true", so the
            // missing-bucket row, for example, must answer without "access":true.
            Assert.Equal(expected.Contains("true"), answer.Contains("\"access\":true"));
        }

        [Theory]
        [InlineData("project", "demo-cache")]
        [InlineData("PassWord", "Password can't be retrieved only set")]
        [InlineData("noSuchParameter", "Not found, check name")]
        public void GetConnectionParameter_answers_stored_values_but_never_the_password(string name, string expected)
        {
            // The password is refused even when the name is spelt PassWord, and unknown names get
            // a fixed reply.
            Assert.Equal("{\"qMessage\":\"" + expected + "\"}", Json("getConnectionParameter", name));
        }

        [Fact]
        public void GetCSVLoderSript_fills_in_the_folder_connection()
        {
            string answer = Json("getCSVLoderSript");
            Assert.Contains("lib:\\/\\/BigQuery CSV Cache$(vQlikPath)", answer);
            Assert.DoesNotContain("%%BigQueryCSVCache%%", answer);
            Assert.EndsWith("\"type\":\"success\"}", answer);
        }

        [Fact]
        public void Unknown_and_failing_requests_get_their_replies()
        {
            Assert.Equal("{\"qMessage\":\"Unknown command\"}", Json("noSuchMethod"));
            // getDatasets without its project argument fails inside the handler, and the
            // exception's message comes back wrapped as a Request error reply.
            Assert.Equal("{\"qMessage\":\"Request error: Index was outside the bounds of the array.\",\"type\":\"Error\"}", Json("getDatasets"));
            Dictionary<string, string> withoutFolder = standIns.Parameters();
            withoutFolder.Remove("qlikFolderConnection");
            Assert.Equal("{\"qMessage\":\"Request error: Could not get qlikFolderConnection, from Qlik\",\"type\":\"Error\"}", Json(withoutFolder, "getCSVLoderSript"));
            Dictionary<string, string> badKey = standIns.Parameters();
            badKey["password"] = "not a key";
            // A password that is not a key makes the request fail; only the start of the reply is
            // fixed.
            Assert.StartsWith("{\"qMessage\":\"Request error: ", Json(badKey, "getProjects"));
        }

        [Fact]
        public void Licence_is_refused_when_missing_or_not_signed()
        {
            string licence = Path.Combine(QlikHelper.GetConnectorPath(), "License.lef");
            // No licence file is expected at first. Then a file with the expected layout but a
            // signature that does not verify must be refused as well.
            Assert.False(QlikHelper.VerifyLicense("License.lef", "BigQuery"));
            try
            {
                File.WriteAllText(licence, "connector=BigQuery\nexpires=2999-12-31\nsignature=" + Convert.ToBase64String(new byte[256]) + "\n");
                Assert.False(QlikHelper.VerifyLicense("License.lef", "BigQuery"));
            }
            finally
            {
                // Deleted in finally, so later runs start without a licence again.
                File.Delete(licence);
            }
        }
    }
}
