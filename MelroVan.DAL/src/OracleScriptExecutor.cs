/*
 * Oracle variant of SqlScriptExecutor using the managed Oracle client factory, OrdinalIndexShift 1
 * and a new OracleScriptPreparer per access. Its connection dictionary holds only server, taken
 * from the data source, plus username and password.
 */
using System.Collections.Generic;
using System.Data.Common;
using Oracle.ManagedDataAccess.Client;
using MelroVan.Interfaces;

namespace MelroVan.DAL
{
    public class OracleScriptExecutor : SqlScriptExecutor
    {
        public OracleScriptExecutor()
        {
            OrdinalIndexShift = 1;
        }

        protected override DbProviderFactory GetFactory()
            => OracleClientFactory.Instance;

        #region Connection String Builder
        public override Dictionary<string, string> ParseConnectionString(string connectionString)
        {
            // Unparsable strings give an empty dictionary rather than an exception.
            try
            {
                var builder = new OracleConnectionStringBuilder(connectionString);
                return new Dictionary<string, string>
                {
                    { "server", builder.DataSource },
                    { "username", builder.UserID },
                    { "password", builder.Password }
                };
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Needs all three keys, since the indexer throws on a missing one; no database key is
        /// read.
        /// </summary>
        public override string BuidConnecionString(Dictionary<string, string> parsedValues)
            => new OracleConnectionStringBuilder()
            {
                DataSource = parsedValues["server"],
                UserID = parsedValues["username"],
                Password = parsedValues["password"]
            }.ConnectionString;
        #endregion

        public override string Provider => "Oracle";

        public override ISqlScriptPreparer ScriptPreparer => new OracleScriptPreparer();
    }
}
