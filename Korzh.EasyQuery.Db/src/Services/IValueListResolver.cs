/*
 * Fills list value editors that carry SQL by running that SQL on a connection that is created on
 * first use and kept for later calls. Each result row becomes a list item, with column 0 as the
 * value and column 1, when present, as the display text. TryGetValues handles only
 * SqlListValueEditor instances; it returns false for any other editor and wraps any failure in
 * SqlValueListResolverException. GetListBySql can also narrow the query with options: extra
 * parameters and a parent value become parameterized equality conditions spliced into the SQL's
 * top-level WHERE clause. TryGetValues passes no options, so on that path the SQL runs unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Korzh.EasyQuery.Db;

namespace Korzh.EasyQuery.Services
{
    public class SqlValueListResolverException: Exception
    {
        public SqlValueListResolverException(string message) : base(message)
        {
        }
    }

    public class SqlValueListResolver : IValueListResolver
    {
        /// <summary>
        /// Accepts a plain or dotted identifier whose parts are words or names quoted in brackets,
        /// double quotes or backticks, such as c.Name or [Order Date]; extra parameter keys must
        /// match it before they enter the SQL text.
        /// </summary>
        private static readonly Regex _columnNameRegex = new Regex(@"^(\[[^\]]+\]|""[^""]+""|`[^`]+`|\w+)(\.(\[[^\]]+\]|""[^""]+""|`[^`]+`|\w+))*$");

        private readonly Func<DbConnection> _connectionResolver;
        /// <summary>
        /// Optional hook run on each command after its text and parameters are set, just before
        /// execution.
        /// </summary>
        private readonly Action<DbCommand> _commandTuner;

        private DbConnection _connection;

        public SqlValueListResolver(Func<DbConnection> connectionResolver, Action<DbCommand> commandTuner)
        {
            _connectionResolver = connectionResolver;
            _commandTuner = commandTuner;
        }

        public bool TryGetValues(ListValueEditor listEditor, out IEnumerable<ListItem> result)
        {
            try
            {
                if (listEditor is SqlListValueEditor editor)
                {
                    result = GetListBySql(editor.SQL);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The message carries the editor id, the inner message and its stack trace.
                throw new SqlValueListResolverException($"Cannot resolve SQLList({listEditor.Id}: {ex.Message}. Stack Trace: {ex.StackTrace}");
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Creates the connection through the resolver only once and reopens it whenever it is not
        /// open, so one connection serves every call.
        /// </summary>
        private DbConnection OpenConnection()
        {
            if (_connection == null)
            {
                _connection = _connectionResolver();
            }

            if (_connection.State != ConnectionState.Open)
            {
                _connection.Open();
            }

            return _connection;
        }

        protected IEnumerable<ListItem> GetListBySql(string sql, ListRequestOptions options = null)
        {
            var list = new List<ListItem>();

            OpenConnection();

            var command = _connection.CreateCommand();
            command.CommandType = CommandType.Text;

            // Entries with a null or empty value are dropped before any condition is built.
            var extraParams = options?.ExtraParams?
                                      .Where(kv => !String.IsNullOrEmpty(kv.Value))
                                      .ToDictionary(kv => kv.Key, kv => kv.Value);

            var extraCriterias = string.Empty;
            if (extraParams != null && extraParams.Count > 0)
            {
                // Finds an attribute id written as @{{id}} in the editor's own definition of the
                // parameter.
                var attrRegex = new Regex("@{{(.*?)}}");
                //fill extra params
                extraCriterias = string.Join(" AND ", extraParams.Select(kv =>
                {
                    var paramName = SqlUtils.ToParameterName(kv.Key);
                    var param = command.CreateParameter();
                    param.ParameterName = paramName;

                    var nameToParse = kv.Key;
                    if (!_columnNameRegex.IsMatch(nameToParse))
                    {
                        throw new ArgumentException("Invalid parameter name: " + nameToParse);
                    }

                    string attr = null;
                    if (options.Editor.ExtraParams.TryGetValue(kv.Key, out var extraParam) )
                    {
                        var match = attrRegex.Match(options.Editor.ExtraParams[kv.Key]);
                        if (match.Success)
                        {
                            attr = match.Groups[1].Value;
                        }
                    }

                    // The DbType follows the model attribute named by that pattern; when the
                    // pattern is present but the attribute is not found, the provider's default
                    // type is kept, and without the pattern the value is sent as a string.
                    if (attr != null)
                    {
                        var filterAttr = options.Manager.Model.FindEntityAttr(attr);
                        if (filterAttr != null)
                        {
                            param.DbType = SqlUtils.DataTypeToDbType(filterAttr.DataType);
                        }
                    }
                    else
                    {
                        param.DbType = DbType.String;
                    }

                    param.Value = kv.Value;
                    command.Parameters.Add(param);

                    // Each parameter yields a condition of the form key=name, and the conditions
                    // are joined with AND.
                    return nameToParse + "=" + paramName;
                }));
            }

            // A parent value adds one more condition on the dependency attribute's expression, but
            // only when the editor names that attribute and the model finds it.
            if (!string.IsNullOrEmpty(options?.ParentValue))
            {
                if (options?.Editor?.DependsOnAttrId != null)
                {
                    //Find value of dependency attr
                    var dependencyAttribute = options.Manager.Model.FindEntityAttr(options.Editor.DependsOnAttrId);
                    if (dependencyAttribute != null)
                    {
                        var param = command.CreateParameter();
                        var paramName = SqlUtils.ToParameterName("parentValue");
                        param.DbType = SqlUtils.DataTypeToDbType(dependencyAttribute.DataType);
                        var attrNameInQuery = dependencyAttribute.Expr.ToString();
                        param.ParameterName = paramName;
                        param.Value = options.ParentValue;
                        command.Parameters.Add(param);
                        
                        if (!string.IsNullOrEmpty(extraCriterias))
                        {
                            extraCriterias += " AND ";
                        }

                        extraCriterias += attrNameInQuery + "=" + paramName;
                    }
                }
            }

            if (!string.IsNullOrEmpty(extraCriterias))
            {
                var upperSql           = sql.ToUpperInvariant();
                // The index of the first (or last) keyword found outside parentheses from the given
                // index on, so a subquery's clauses are skipped; -1 if there is none.
                int TopLevelIndexOf(int from, bool last, params string[] keywords)
                {
                    var found = -1;
                    for (int i = from, depth = 0; i < upperSql.Length && (last || found < 0); i++)
                    {
                        if (upperSql[i] == '(') depth++;
                        else if (upperSql[i] == ')') depth--;
                        else if (depth == 0 && keywords.Any(keyword => string.CompareOrdinal(upperSql, i, keyword, 0, keyword.Length) == 0)) found = i;
                    }
                    return found;
                }
                // Matches the last "WHERE" outside parentheses, also inside a longer word, and puts
                // the new conditions right after it.
                var whereKeywordIndex  = TopLevelIndexOf(0, true, "WHERE");
                if (whereKeywordIndex >= 0)
                {
                    // The old condition is put in parentheses, so an OR in it does not bind the new
                    // conditions to its first term only. For example, "SELECT a FROM t WHERE x=1"
                    // becomes "... WHERE a=@p AND ( x=1)".
                    var whereEndIndex = TopLevelIndexOf(whereKeywordIndex, false, "GROUP BY", "HAVING", "ORDER BY", "LIMIT");
                    // The closing parenthesis goes in first, at the later index, so the earlier
                    // WHERE index stays valid for the second insert; with no later GROUP BY,
                    // HAVING, ORDER BY or LIMIT, it goes at the end of the SQL.
                    sql = sql.Insert(whereEndIndex >= 0 ? whereEndIndex : sql.Length, ") ")
                             .Insert(whereKeywordIndex + "WHERE".Length, " " + extraCriterias + " AND (");
                }
                else
                {
                    // Without a WHERE, the conditions go before the first top-level GROUP BY,
                    // otherwise before ORDER BY, otherwise at the end, so "SELECT id FROM t ORDER
                    // BY id" gets " WHERE" and the conditions inserted just before ORDER BY.
                    var groupByKeywordIndex = TopLevelIndexOf(0, false, "GROUP BY");
                    if (groupByKeywordIndex < 0)
                    {
                        groupByKeywordIndex = TopLevelIndexOf(0, false, "ORDER BY");
                    }
                    if (groupByKeywordIndex >= 0)
                    {
                        sql = sql.Insert(groupByKeywordIndex, " WHERE " + extraCriterias + " ");
                    }
                    else
                    {
                        sql += " WHERE " + extraCriterias;
                    }
                }
                    
            }


            
            command.CommandText = sql;

            _commandTuner?.Invoke(command);

            // SequentialAccess requires columns to be read in order, which holds here since column
            // 0 is read before column 1.
            var reader = command.ExecuteReader(CommandBehavior.SequentialAccess);
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                // Values are turned into text under en-US so numbers and dates format the same
                // whatever the thread's culture; the finally block restores the culture and
                // disposes the reader and command even when reading fails.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                while (reader.Read())
                {
                    var value = reader.GetValue(0).ToString();
                    var displayValue = (reader.FieldCount > 1 ? reader.GetValue(1).ToString() : value);
                    list.Add(new ListItem(value, displayValue));
                }
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                reader.Dispose();
                command.Dispose();
            }

            return list;
        }
    }
}
