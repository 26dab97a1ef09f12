/*
 * Adapts the shared script executor to SQLite files through the System.Data.SQLite factory and the
 * SQLite script preparer. A connection string maps to a dictionary holding only server, the data
 * source path, and password. TestConnection checks that the server file exists before opening a
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;

using System.Data.SQLite;

namespace MelroVan.DAL
{
    public class SqliteScriptExecutor : SqlScriptExecutor
    {
        public SqliteScriptExecutor() { OrdinalIndexShift = 1; }

        protected override DbProviderFactory GetFactory() { return SQLiteFactory.Instance; }

        /// <summary>
        /// A string the builder rejects yields an empty dictionary, which makes TestConnection
        /// report the file as missing.
        /// </summary>
        public override Dictionary<string, string> ParseConnectionString(string connectionString)
        {
            try
            {
                var parsedValues = new SQLiteConnectionStringBuilder(connectionString);
                return new Dictionary<string, string>()
                {
                    { "server", parsedValues.DataSource },
                    { "password", parsedValues.Password },
                };
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

        public override void TestConnection(string connectionString)
        {
            var parsedValues = this.ParseConnectionString(connectionString);
            // Rejects a path that is not an existing file before the base method tries to open a
            // connection.
            if (!parsedValues.ContainsKey("server") || !File.Exists(parsedValues["server"]))
            {
                throw new Exception("File not found");
            }
            base.TestConnection(connectionString);
        }

        /// <summary>
        /// Both server and password keys must be present, because the dictionary indexer throws on
        /// a missing key.
        /// </summary>
        public override string BuidConnecionString(Dictionary<string, string> parsedValues)
        {
            return new SQLiteConnectionStringBuilder()
            {
                DataSource = parsedValues["server"],
                // An empty password would make the library open the file as an encrypted database.
                Password = string.IsNullOrEmpty(parsedValues["password"]) ? null : parsedValues["password"]
            }.ConnectionString;
        }

        public override string Provider { get => "Sqlite"; }

        public override MelroVan.Interfaces.ISqlScriptPreparer ScriptPreparer
        {
            get => new SqliteScriptPreparer();
        }
    }
}
