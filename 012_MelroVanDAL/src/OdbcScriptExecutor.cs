using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using MelroVan.Interfaces;

namespace MelroVan.DAL
{
    /// <summary>
    /// ODBC executor that maps the DSN to the "server" key.
    /// </summary>
    public class OdbcScriptExecutor : SqlScriptExecutor
    {
        public OdbcScriptExecutor()
        {
            OrdinalIndexShift = 1;
        }

        protected override DbProviderFactory GetFactory()
            => OdbcFactory.Instance;

        #region Connection String Builder
        /// <summary>
        /// The username and password are read from the raw uid and pwd keywords.
        /// </summary>
        public override Dictionary<string, string> ParseConnectionString(string connectionString)
        {
            try
            {
                var builder = new OdbcConnectionStringBuilder(connectionString);
                return new Dictionary<string, string>
                {
                    { "server", builder.Dsn },
                    { "username", builder["uid"].ToString() },
                    { "password", builder["pwd"].ToString() }
                };
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Only DSN, uid and pwd are written; other keys in the dictionary are ignored.
        /// </summary>
        public override string BuidConnecionString(Dictionary<string, string> parsedValues)
            => new OdbcConnectionStringBuilder()
            {
                Dsn = parsedValues["server"],
                ["uid"] = parsedValues["username"],
                ["pwd"] = parsedValues["password"],
            }.ConnectionString;
        #endregion

        public override string Provider => "ODBC";

        public override ISqlScriptPreparer ScriptPreparer => new OdbcScriptPreparer();
    }
}
