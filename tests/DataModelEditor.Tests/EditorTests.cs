/*
 * Each test runs the data-model editor as a separate Mono process through the driver program,
 * feeding it one input per dialog and reading back what it prints and the files it saves. Every
 * test instance gets its own temporary folder, which holds the editor's working folder, the HOME
 * its settings go under, and any SQLite file; Dispose deletes it all. The PostgreSQL test creates
 * and drops its own database, while the ODBC and SQL Server tests need only the SQLite3 ODBC
 * driver or a refused port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Npgsql;
using Xunit;

namespace DataModelEditor.Tests
{
    /// <summary>
    /// The editor started under Mono as a user starts it (its settings under a temporary HOME),
    /// with the driver answering its dialogs and printing what the main window shows.
    /// </summary>
    public class EditorTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh folder of its own.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("editor").FullName;

        /// <summary>
        /// CreateDirectory returns the existing folder when it is already there, so every read of
        /// Work gives the same path, and the folder exists before the editor saves into it.
        /// </summary>
        private string Work => Directory.CreateDirectory(Path.Combine(_dir, "work")).FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void NewModelFromPostgreSqlAsksForLoginAndSavesTablesAndLink()
        {
            // Without TEST_POSTGRES, the test expects a local server on port 55432.
            var pg = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TEST_POSTGRES")
                ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=test");
            string server = pg.ConnectionString;
            // Eight hex characters of a new Guid give the database a name unlikely to clash with
            // other runs.
            string db = "editor_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            ExecutePg(server, "create database " + db);
            try
            {
                pg.Database = db;
                ExecutePg(pg.ConnectionString, "create table customers (id int primary key, name text); "
                    + "create table orders (id int primary key, customer_id int not null references customers(id))");

                // The connection string carries no user or password, so the editor has to ask for
                // a login; the third input fills that dialog's two boxes with the user and the
                // password.
                string output = Run("PostgreSQL (NpgSql)", $"Host={pg.Host};Port={pg.Port};Database={db}",
                    pg.Username + "|" + pg.Password, "--", "-workdir:" + Work, "-new");

                string xml = File.ReadAllText(Path.Combine(Work, db + ".xml"));
                Assert.Contains("<LoginPrompt>true</LoginPrompt>", xml);
                Assert.Contains("name=\"customers\"", xml);
                Assert.Contains("<Link table1=\"orders\" table2=\"customers\"", xml);
                // The driver indents each tree level by two spaces, so this is a node named Order
                // one level below a root node.
                Assert.Contains("\n  Order\n", output);
            }
            finally
            {
                // Idle pooled connections would still be open on the database; the forced drop
                // also ends any other sessions.
                NpgsqlConnection.ClearAllPools();
                ExecutePg(server, "drop database " + db + " with (force)");
            }
        }

        [Fact]
        public void ModelFromSqliteThroughOdbcIsSavedAndOpensFromCommandLine()
        {
            string dbFile = Path.Combine(_dir, "shop.db");
            // Without pooling, the connection really closes and leaves the file free for the
            // editor's ODBC driver.
            using (var connection = new SqliteConnection("Data Source=" + dbFile + ";Pooling=False"))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "create table Customers (Id integer primary key, Name text); "
                    + "create table Orders (Id integer primary key, CustomerId integer not null references Customers(Id))";
                command.ExecuteNonQuery();
            }

            // The lone "|" splits into two empty strings, so the login boxes are left blank. The
            // saved model is named after the database file, as shop.xml.
            Run("ODBC", "Driver=SQLite3;Database=" + dbFile, "|", "--", "-workdir:" + Work, "-new");
            string model = Path.Combine(Work, "shop.xml");
            Assert.Contains("<Link table1=\"Orders\" table2=\"Customers\"", File.ReadAllText(model));

            // This second run has no inputs, so the driver prints the main window's tree as soon
            // as the opened model is shown.
            string output = Run("--", "-file:" + model);
            Assert.Contains("\n  Customer\n    Id\n    Name\n", output);
        }

        [Fact]
        public void WindowPlacementIsRestoredFromIniOrJsonAndSavedAsJson()
        {
            // Run points HOME at _dir/home, so this is where the editor looks for its settings.
            string configDir = Directory.CreateDirectory(Path.Combine(_dir, "home", ".config", "ContosoDataModelEditor")).FullName;
            File.WriteAllText(Path.Combine(configDir, "settings.ini"), "position-x=50\nposition-y=40\nsize-x=908\nsize-y=627\n");
            // This first run finds only the ini file and takes the window placement from it.
            Assert.Contains("Bounds: {X=50,Y=40,Width=908,Height=627}", Run("--"));

            string json = Path.Combine(configDir, "settings.json");
            // When the window closes, the editor writes the placement to settings.json.
            Assert.Contains("\"SizeX\": 908", File.ReadAllText(json));
            File.WriteAllText(json, "{\"PositionX\":60,\"PositionY\":70,\"SizeX\":800,\"SizeY\":600}");
            // The ini file still says 50,40, so these bounds show that settings.json is read ahead
            // of it.
            Assert.Contains("Bounds: {X=60,Y=70,Width=800,Height=600}", Run("--"));
        }

        [Fact]
        public void WrongServerInSqlServerDialogShowsGateErrorAndSavesNothing()
        {
            // The SQL Server gate gets the program's own dialog (its server box), not the text box.
            string output = Run("MS SQL Server (native)", "127.0.0.1,1", "--", "-workdir:" + Work, "-new");

            // The driver prints every string field of the message box, and the error text from the
            // failed connection is among them.
            Assert.Contains("Message: Snix_Connect", output);
            Assert.Empty(Directory.GetFiles(Work));
        }

        private static void ExecutePg(string connectionString, string sql)
        {
            using (var connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection))
                    command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs the driver (inputs, "--", the editor's arguments) under Mono, on the X display of
        /// DISPLAY or else on one of xvfb-run's; returns what it printed.
        /// </summary>
        private string Run(params string[] args)
        {
            // The driver's path comes from an assembly metadata entry keyed "EditorDriver".
            string driver = typeof(EditorTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .First(a => a.Key == "EditorDriver").Value;
            // With no X display, xvfb-run -a starts a virtual server on a free display number and
            // runs Mono under it.
            bool display = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
            var info = new ProcessStartInfo(display ? "mono" : "xvfb-run")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (string arg in (display ? new string[0] : new[] { "-a", "mono" }).Append(driver).Concat(args))
                info.ArgumentList.Add(arg);
            // Removing XDG_CONFIG_HOME makes the settings path follow HOME/.config, whatever the
            // test machine has set.
            info.Environment["HOME"] = Path.Combine(_dir, "home");
            info.Environment.Remove("XDG_CONFIG_HOME");

            using (var process = Process.Start(info))
            {
                // Both pipes are drained at the same time, so a full stderr buffer cannot stall
                // the editor while the test waits on stdout.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> errors = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(120000))
                {
                    // Kill(true) also ends the child processes, which matters when xvfb-run
                    // started Mono.
                    process.Kill(true);
                    throw new TimeoutException("The editor did not finish: " + output.Result + errors.Result);
                }
                return output.Result;
            }
        }
    }
}
