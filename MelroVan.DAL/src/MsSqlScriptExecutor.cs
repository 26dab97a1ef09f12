/*
 * SQL Server variant of SqlScriptExecutor: it supplies the SqlClient provider factory, sets
 * OrdinalIndexShift to 1, hands out a new MsSqlScriptPreparer on each access, and converts
 * connection strings to and from a dictionary keyed server, username, password, database and
 * multipleActiveResultSets.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using MelroVan.Interfaces;

namespace MelroVan.DAL
{
    public class MsSqlScriptExecutor : SqlScriptExecutor
    {
        public MsSqlScriptExecutor()
        {
            OrdinalIndexShift = 1;
        }

        protected override DbProviderFactory GetFactory()
            => SqlClientFactory.Instance;

        #region Connection String Builder
        public override Dictionary<string, string> ParseConnectionString(string connectionString)
        {
            // Any string SqlConnectionStringBuilder rejects yields an empty dictionary instead of
            // an exception.
            try
            {
                var builder = new SqlConnectionStringBuilder(connectionString);
                return new Dictionary<string, string>
                {
                    { "server", builder.DataSource },
                    { "username", builder.UserID },
                    { "password", builder.Password },
                    { "database", builder.InitialCatalog },
                    { "multipleActiveResultSets", builder.MultipleActiveResultSets.ToString() }
                };
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Every key must be present, since the indexer throws on a missing one; the "false"
        /// default applies only to a present key holding null. Parsing then rebuilding round-trips
        /// because bool's ToString gives "True" or "False", which bool.Parse accepts.
        /// </summary>
        public override string BuidConnecionString(Dictionary<string, string> parsedValues)
            => new SqlConnectionStringBuilder()
            {
                DataSource = parsedValues["server"],
                UserID = parsedValues["username"],
                Password = parsedValues["password"],
                InitialCatalog = parsedValues["database"],
                MultipleActiveResultSets = bool.Parse(parsedValues["multipleActiveResultSets"] ?? "false")
            }.ConnectionString;
        #endregion

        public override string Provider => "MsSql";

        public override ISqlScriptPreparer ScriptPreparer => new MsSqlScriptPreparer();
    }
}
