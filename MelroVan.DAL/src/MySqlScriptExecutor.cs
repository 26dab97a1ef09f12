/*
 * MySQL variant of SqlScriptExecutor, using MySqlClientFactory and a new MySqlScriptPreparer per
 * access, with OrdinalIndexShift 0 where the SQL Server, ODBC and Oracle executors use 1.
 * Connection strings map to a dictionary keyed server, port, username, password and database.
 */
using System.Collections.Generic;
using System.Data.Common;
using MySql.Data.MySqlClient;
using MelroVan.Interfaces;

namespace MelroVan.DAL
{
    public class MySqlScriptExecutor : SqlScriptExecutor
    {
        public MySqlScriptExecutor()
        {
            OrdinalIndexShift = 0;
        }

        protected override DbProviderFactory GetFactory()
            => MySqlClientFactory.Instance;

        #region Connection String Builder
        public override Dictionary<string, string> ParseConnectionString(string connectionString)
        {
            // A string the builder cannot parse gives an empty dictionary.
            try
            {
                var builder = new MySqlConnectionStringBuilder(connectionString);
                return new Dictionary<string, string>
                {
                    { "server", builder.Server },
                    { "port", builder.Port.ToString() },
                    { "username", builder.UserID },
                    { "password", builder.Password },
                    { "database", builder.Database }
                };
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// All five keys must exist; a null port value falls back to 3306, while a non-numeric port
        /// makes Convert.ToUInt32 throw.
        /// </summary>
        public override string BuidConnecionString(Dictionary<string, string> parsedValues)
            => new MySqlConnectionStringBuilder()
            {
                Server = parsedValues["server"],
                UserID = parsedValues["username"],
                Password = parsedValues["password"],
                Database = parsedValues["database"],
                Port = System.Convert.ToUInt32(parsedValues["port"] ?? "3306")
            }.ConnectionString;
        #endregion

        public override string Provider => "MySql";

        public override ISqlScriptPreparer ScriptPreparer => new MySqlScriptPreparer();
    }
}
