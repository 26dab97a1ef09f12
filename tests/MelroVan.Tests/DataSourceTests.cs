/*
 * Integration tests that go through the running server's HTTP API as a signed-in admin, using the
 * fixture shared by the "Server" collection. One theory takes each provider row through creating a
 * data source, testing its connection, updating it and deleting it. Another theory creates a fresh
 * table in PostgreSQL or MariaDB, points a Sales report and its region drop-down at that table,
 * and checks the rendered rows. Server addresses come from TEST_POSTGRES and TEST_MARIADB when
 * those are set, and otherwise fall back to local ports. The static constructor registers an ODBC
 * data source for unixODBC before any test runs.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelroVan.Infrastructure;
using MelroVan.ViewModels;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace MelroVan.Tests
{
    /// <summary>
    /// Data sources of each database kind that the data layer has an executor for, and reports on
    /// PostgreSQL and MariaDB. SQL Server and Oracle can't run here: they are pointed at a closed
    /// port of this machine.
    /// </summary>
    [Collection("Server")]
    public class DataSourceTests
    {
        /// <summary>
        /// The environment variable wins when it is set, so the same tests can run against other
        /// servers.
        /// </summary>
        private static readonly string Postgres = Environment.GetEnvironmentVariable("TEST_POSTGRES") ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=test";
        private static readonly string MariaDb = Environment.GetEnvironmentVariable("TEST_MARIADB") ?? "Server=127.0.0.1;Port=53306;Uid=test;Pwd=test;Database=test";
        private readonly ServerFixture server;

        /// <summary>
        /// The static constructor runs once, before the class is first used. It calls the C
        /// library's setenv so the variable lands in the native environment that unixODBC reads,
        /// and the final 1 replaces any ODBCINI that was already set.
        /// </summary>
        static DataSourceTests()
        {
            // unixODBC reads the user data sources from the file that ODBCINI names.
            var ini = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            // The MelroVanSales DSN points at a new Sales database file; Substring removes "Data
            // Source=" to leave only the path.
            File.WriteAllText(ini, "[MelroVanSales]\nDriver=SQLite3\nDatabase=" + TestData.CreateSalesDatabase().Substring("Data Source=".Length) + "\n");
            setenv("ODBCINI", ini, 1);
        }

        public DataSourceTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Each row holds the provider name, the connection string, and the text the connection
        /// test's error message must contain, or null when the test must succeed. The ODBC DSN
        /// appears twice, once with user fields and once without.
        /// </summary>
        public static IEnumerable<object[]> Providers => new[]
        {
            new object[] { "Sqlite", TestData.CreateSalesDatabase(), null },
            new object[] { "PostgreSQL", Postgres, null },
            new object[] { "MySql", MariaDb, null },
            new object[] { "ODBC", "Dsn=MelroVanSales;Uid=sales;Pwd=sales", null },
            new object[] { "ODBC", "Dsn=MelroVanSales", null },
            new object[] { "MsSql", "Data Source=127.0.0.1,1;User ID=sa;Password=secret;Initial Catalog=test", "error: 40" },
            new object[] { "Oracle", "Data Source=127.0.0.1:1/test;User Id=test;Password=secret", "ORA-50201" }
        };

        [Theory]
        [MemberData(nameof(Providers))]
        public async Task DataSourceIsCreatedTestedUpdatedAndDeleted(string provider, string connectionString, string refusal)
        {
            var admin = await server.SignInAsync();
            // The GUID keeps the name unique, so the Single lookup at 160 matches only this test's
            // data source.
            var name = provider + " " + Guid.NewGuid();
            await Send(admin, HttpMethod.Post, "/api/DataSources", new { Name = name, Provider = provider, IsAdvancedMode = true, Value = connectionString });
            var id = (long)JArray.Parse(await admin.GetStringAsync("/api/DataSources")).Single(d => (string)d["name"] == name)["id"];
            // The update body turns advanced mode off and sends back the parsedValues the server
            // split out of the stored string, so the update goes through the parsed-field path;
            // the " v2" suffix makes the rename visible.
            var fields = new { Id = id, Name = name + " v2", Provider = provider, IsAdvancedMode = false, ParsedValues = JObject.Parse(await admin.GetStringAsync("/api/DataSources/" + id))["parsedValues"] };

            var test = await Send(admin, HttpMethod.Post, "/api/DataSources/test", fields);
            // Success is expected exactly when no refusal is given, and on failure the error
            // message becomes the assertion text.
            Assert.True((bool)test["isSuccess"] == (refusal == null), (string)test["errorMessage"]);
            // With no refusal the needle is "", which every string contains; a null message is
            // turned into "" first.
            Assert.Contains(refusal ?? "", (string)test["errorMessage"] ?? "");
            Assert.True((bool)(await Send(admin, HttpMethod.Put, "/api/DataSources", fields))["isSuccess"]);
            var updated = JObject.Parse(await admin.GetStringAsync("/api/DataSources/" + id));
            Assert.Equal(fields.Name, (string)updated["name"]);
            // The string the connection test returns in extraDetails must be the one the update
            // stored as the value.
            Assert.Equal((string)test["extraDetails"], (string)updated["value"]);
            Assert.True((bool)(await Send(admin, HttpMethod.Delete, "/api/DataSources/" + id, null))["isSuccess"]);
            Assert.DoesNotContain(JArray.Parse(await admin.GetStringAsync("/api/DataSources")), d => (long)d["id"] == id);
        }

        [Theory]
        [InlineData("PostgreSQL", "\"")]
        [InlineData("MySql", "`")]
        public async Task ReportListsAndRunsTheRowsOfTheDatabase(string provider, string quote)
        {
            // Twelve hex digits from a GUID give a table name that is new on each run and valid
            // unquoted in both databases.
            var table = "sales_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            var connectionString = provider == "PostgreSQL" ? Postgres : MariaDb;
            using (var connection = provider == "PostgreSQL" ? (DbConnection)new NpgsqlConnection(connectionString) : new MySqlConnection(connectionString))
            {
                connection.Open();
                var command = connection.CreateCommand();
                // These are the same rows as the SQLite Sales table: North 30, South 20, North 10.
                command.CommandText = $"create table {table} (region varchar(20), amount integer); insert into {table} values ('North', 30), ('South', 20), ('North', 10)";
                command.ExecuteNonQuery();
            }
            var admin = await server.SignInAsync();
            var reportId = await ReportSetup.CreateSalesReportAsync(admin);
            await Send(admin, HttpMethod.Post, "/api/DataSources", new { Name = table, Provider = provider, IsAdvancedMode = true, Value = connectionString });
            var dataSourceId = (long)JArray.Parse(await admin.GetStringAsync("/api/DataSources")).Single(d => (string)d["name"] == table)["id"];
            // The designer points the report and its drop-down at the database.
            var config = JObject.Parse(await admin.GetStringAsync("/ReportDesigner/GetReportConfiguration?reportId=" + reportId));
            config["SubReports"][0]["ConnectionStringId"] = dataSourceId;
            // The "is null or" clause makes MinAmount optional. With North and 15, only the 30 row
            // passes.
            config["SubReports"][0]["SqlQuery"] = $"select region, amount from {table} where region = $Region and ($MinAmount is null or amount >= $MinAmount) order by amount";
            config["Parameters"][0]["PossibleValues"]["ConnectionStringId"] = dataSourceId;
            // The aliases are quoted in each dialect's own style so the columns keep the names
            // Text and Value; PostgreSQL would otherwise fold unquoted aliases to lower case.
            config["Parameters"][0]["PossibleValues"]["SqlQuery"] = $"select distinct region as {quote}Text{quote}, region as {quote}Value{quote} from {table} order by region";
            await Send(admin, HttpMethod.Post, "/ReportDesigner/SaveReport", config);

            var form = await admin.GetStringAsync("/ReportGenerator/GetReportParameters?reportId=" + reportId);
            // distinct with order by region makes the drop-down list North and then South.
            Assert.Equal(new[] { "North", "South" }, Regex.Matches(form, "<option value=\"[^\"]+\">(\\w+)</option>").Select(m => m.Groups[1].Value));
            var north = await ReportSetup.RegionOptionAsync(admin, reportId, "North");
            // north is the option value behind "North", and "15" is the MinAmount.
            var (result, _) = await new ReportTests(server).GetReportBehindLicenceFilterAsync(reportId, north, "15");

            // There is one sub-report result. 30 is shown and 10 is left out because it is below
            // 15.
            var html = Assert.Single(((ReportResultViewModel)Assert.IsType<JsonNetResult>(result).Data).Report).Html;
            Assert.Contains(">30<", html);
            Assert.DoesNotContain(">10<", html);
        }

        [Fact]
        public async Task UnknownDataSourceGivesTheMessage()
        {
            var admin = await server.SignInAsync();

            // No data source has this id, and the response is still JSON, with an errorMessage
            // field.
            var dataSource = JObject.Parse(await admin.GetStringAsync("/api/DataSources/999999"));

            Assert.StartsWith("Failed to decrypt the data source connection string.", (string)dataSource["errorMessage"]);
        }

        /// <summary>
        /// The body is serialized as JSON, so a null body becomes the literal null. A non-success
        /// status fails the test with the response text as the message, and the parsed JSON object
        /// is returned.
        /// </summary>
        private static async Task<JObject> Send(HttpClient client, HttpMethod method, string url, object body)
        {
            var request = new HttpRequestMessage(method, url) { Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json") };
            var response = await client.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, text);
            return JObject.Parse(text);
        }

        /// <summary>
        /// setenv is bound from libc, so this binding exists only on Unix-like systems.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);
    }
}
