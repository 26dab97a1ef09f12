/*
 * ODBC variant of SqlScriptExecutor: it uses OdbcFactory, sets OrdinalIndexShift to 1, rewrites
 * named @ markers into positional ? placeholders before execution, and stores a connection
 * string's DSN, uid and pwd under server, username and password.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.Linq;
using System.Text.RegularExpressions;
using MelroVan.Interfaces;

namespace MelroVan.DAL
{
    public class OdbcScriptExecutor : SqlScriptExecutor
    {
        public OdbcScriptExecutor()
        {
            OrdinalIndexShift = 1;
        }

        protected override DbProviderFactory GetFactory()
            => OdbcFactory.Instance;

        /// <summary>
        /// ODBC binds by position: each @name marker outside comments becomes ?, and its parameter
        /// is bound once per marker, in the markers' order.
        /// </summary>
        protected override DbParameter[] BindParameters(ref string sql, ILookup<string, DbParameter> parameters)
        {
            // Keys are ParameterName exactly as stored and compared case-sensitively, so marker
            // @id matches a parameter named id, not @id; two parameters sharing a name make
            // ToDictionary throw.
            var byName = parameters.SelectMany(x => x).ToDictionary(p => p.ParameterName);
            var bound = new List<DbParameter>();
            sql = Regex.Replace(sql, @"/\*.*?\*/|@(\w+)", m =>
            {
                // A marker naming no supplied parameter stays in the text as written.
                if (!m.Groups[1].Success || !byName.TryGetValue(m.Groups[1].Value, out var parameter)) { return m.Value; }
                // A fresh clone per marker keeps a repeated name from adding one parameter object
                // twice.
                bound.Add((DbParameter)((ICloneable)parameter).Clone());
                return "?";
            }, RegexOptions.Singleline);
            return bound.ToArray();
        }

        #region Connection String Builder
        public override Dictionary<string, string> ParseConnectionString(string connectionString)
        {
            try
            {
                var builder = new OdbcConnectionStringBuilder(connectionString);
                return new Dictionary<string, string>
                {
                    { "server", builder.Dsn },
                    { "username", builder.TryGetValue("uid", out var uid) ? uid.ToString() : string.Empty },
                    { "password", builder.TryGetValue("pwd", out var pwd) ? pwd.ToString() : string.Empty }
                };
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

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
