/*
 * Adapts the shared script executor to PostgreSQL through the Npgsql provider factory, the
 * PostgreSQL script preparer and a mapping between connection strings and a dictionary with the
 * keys server, port, database, username and password. ParseConnectionString and
 * BuidConnecionString use those same keys, so a parsed dictionary can be edited and rebuilt.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace MelroVan.DAL
{
    public class PostgreSqlScriptExecutor : SqlScriptExecutor
    {
        /// <summary>
        /// Sets the shift that PrepareScript adds to each column's zero-based row index, so a
        /// column's Ordinal here counts from 1.
        /// </summary>
        public PostgreSqlScriptExecutor() { OrdinalIndexShift = 1; }

        protected override DbProviderFactory GetFactory() { return NpgsqlFactory.Instance; }

        /// <summary>
        /// Returns an empty dictionary when the builder rejects the string, so callers cannot tell
        /// a malformed string from an empty one.
        /// </summary>
        public override Dictionary<string, string> ParseConnectionString(string connectionString)
        {
            try
            {
                var parsedValues = new NpgsqlConnectionStringBuilder(connectionString);
                return new Dictionary<string, string>()
                {
                    { "server", parsedValues.Host },
                    { "port", parsedValues.Port.ToString() },
                    { "database", parsedValues.Database },
                    { "username", parsedValues.Username },
                    { "password", parsedValues.Password }
                };
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// All five keys must exist, since the dictionary indexer throws on a missing key; only a
        /// null port value falls back to 5432.
        /// </summary>
        public override string BuidConnecionString(Dictionary<string, string> parsedValues)
        {
            return new NpgsqlConnectionStringBuilder()
            {
                Host = parsedValues["server"],
                Username = parsedValues["username"],
                Password = parsedValues["password"],
                Database = parsedValues["database"],
                Port = Convert.ToInt32(parsedValues["port"] ?? "5432")
            }.ConnectionString;
        }

        public override string Provider { get => "PostgreSQL"; }

        public override MelroVan.Interfaces.ISqlScriptPreparer ScriptPreparer
        {
            // Each read returns a new preparer instance.
            get => new PostgreSqlScriptPreparer();
        }
    }
}
