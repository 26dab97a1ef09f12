/*
 * Shared SQL helpers. They map type names between the model's DataType, ADO.NET DbType, SQL Server
 * and EDMX. They tokenize expressions to find model tables written as "alias." or "schema.name.",
 * and then collect those tables, rewrite them to aliases, or gather the qualified fields. They
 * also decide when an identifier must be quoted. The static constructor fills the reserved-word
 * dictionary, both regexes and the SQL Server type map, and every lookup here relies on them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;

using EasyData;

namespace Korzh.EasyQuery.Db
{
    public static class SqlUtils
    {
        #region SQL Types conversion          
        /// <summary>
        /// Keys are lower-case and looked up with the default case-sensitive comparer, so "INT"
        /// maps to Unknown.
        /// </summary>
        private static Dictionary<string, DataType> _sqlTypeMap;

        /// <summary>
        /// Float maps to Double, Word to UInt16, and Autoinc shares Int32. Any type not listed,
        /// Memo among them, falls back to String.
        /// </summary>
        public static DbType DataTypeToDbType(DataType dt)
        {
            switch (dt)
            {
                case DataType.Byte: return DbType.Byte;
                case DataType.Bool: return DbType.Boolean;
                case DataType.Blob: return DbType.Binary;
                case DataType.Currency: return DbType.Currency;
                case DataType.Date: return DbType.Date;
                case DataType.DateTime: return DbType.DateTime;
                case DataType.FixedChar: return DbType.StringFixedLength;
                case DataType.Float: return DbType.Double;
                case DataType.Int32:
                case DataType.Autoinc: return DbType.Int32;
                case DataType.Int64: return DbType.Int64;
                case DataType.String: return DbType.String;
                case DataType.Time: return DbType.Time;
                case DataType.Word: return DbType.UInt16;
                default: return DbType.String;
            }
        }

        public static DataType SqlServerTypeToDataType(string sqlType)
        {
            // Removes a size or precision suffix before the lookup: "nvarchar(50)" becomes
            // "nvarchar" and "decimal(18,2)" becomes "decimal". The pattern runs from the first
            // '(' to the last ')'.
            sqlType = Regex.Replace(sqlType, @"\(.*\)", "");
            if(_sqlTypeMap.ContainsKey(sqlType)) 
                return _sqlTypeMap[sqlType];
            else
                return DataType.Unknown;
        }


        /// <summary>
        /// Matches EDMX primitive names exactly, including case; any other name gives Unknown.
        /// </summary>
        public static DataType EdmxTypeToDataType(string edmxType)
        {
            switch (edmxType)
            {
                case "String":
                    return DataType.String;
                case "Int32":
                    return DataType.Int32;
                case "DateTime":
                    return DataType.DateTime;
                case "Binary":
                    return DataType.Blob;
                case "Decimal":
                    return DataType.Currency;
                case "Int16":
                    return DataType.Word;
                case "Boolean":
                    return DataType.Bool;
                default:
                    return DataType.Unknown;
            }
        }

        #endregion

        /// <summary>
        /// Keeps the last three tokens in a queue and checks it at each "." token. "schema . name"
        /// in the queue is looked up by schema and name; otherwise the last token is tried as an
        /// alias and then as a table name. In "o.Total + c.Rate", the two dots check "o" and "c".
        /// In "dbo.Orders.Total", the second dot sees [dbo, ., Orders] and checks schema dbo, table
        /// Orders.
        /// </summary>
        public static void ExtractTablesByExpr(DbModel model, string expr, TableList tableList)
        {
            var parts = new Queue<string>();
            var tokenizer = new StringTokenizer(expr);
            tokenizer.ProcessAIdents = true;
            Table table = null;
            string curToken = tokenizer.FirstToken();
            while (curToken != null)
            {
                // Reset for each token so a table found at an earlier dot is not added again.
                table = null;
                if (curToken == ".")
                {
                    var idents = parts.ToArray();
                    if (idents.Length == 3 && idents[1] == ".")
                    {
                        table = model.Tables.FindBySchemaAndName(idents[0], idents[2]);
                    }
                    else if (idents.Length > 0)
                    {
                        var alias = idents[idents.Length - 1];
                        table = model.Tables.FindByAlias(alias);
                        if(table == null)
                        {
                            table = model.Tables.FindByName(alias);
                        }
                    }

                    if (table != null)
                    {
                        tableList.AddIfNotExists(table);
                    }
                }
                // The "." tokens are queued too, which is what lets the next dot see the "schema .
                // name" shape.
                parts.Enqueue(curToken);
                if (parts.Count > 3) parts.Dequeue();
                curToken = tokenizer.NextToken();
            }
        }

        /// <summary>
        /// Runs the same scan as ExtractTablesByExpr, but each token also carries its start
        /// position so matches can be rewritten. For "dbo.Orders.Total" with a table aliased "Ord",
        /// the second dot matches at position 0. The method then writes "" plus "Ord" and moves
        /// processedIndex to that dot. The tail ".Total" is appended at the end, which gives
        /// "Ord.Total".
        /// </summary>
        public static string ReplaceTablesInExprWithAliases(DbModel model, string expr, SqlFormats formats)
        {
            var newExpr = new StringBuilder(200);
            var parts = new Queue<(string, int)>();
            var tokenizer = new StringTokenizer(expr);
            tokenizer.ProcessAIdents = true;
            int processedIndex = 0;
            Table table = null;
            int positionInExpr = -1;
            string curToken = tokenizer.FirstToken();
            while (curToken != null)
            {
                table = null;
                if (curToken == ".")
                {
                    var idents = parts.ToArray();
                    if (idents.Length == 3 && idents[1].Item1 == ".")
                    {
                        table = model.Tables.FindBySchemaAndName(idents[0].Item1, idents[2].Item1);
                        positionInExpr = idents[0].Item2;
                    }
                    else if (idents.Length > 0)
                    {
                        var alias = idents[idents.Length - 1].Item1;
                        table = model.Tables.FindByAlias(alias);
                        if (table == null)
                        {
                            table = model.Tables.FindByName(alias);
                        }
                        // A single identifier is replaced starting from its own position; the
                        // schema form above starts from the schema token.
                        positionInExpr = idents[idents.Length - 1].Item2;
                    }

                    if (table != null)
                    {
                        newExpr.Append(expr.Substring(processedIndex, positionInExpr - processedIndex));
                        newExpr.Append(ComposeTableAlias(table, formats));
                        // TokenStart still points at the current "." here, so the dot is kept and
                        // copied along with the rest of the text.
                        processedIndex = tokenizer.TokenStart;
                    }
                }
                parts.Enqueue((curToken, tokenizer.TokenStart));
                if (parts.Count > 3) parts.Dequeue();
                curToken = tokenizer.NextToken();
            }

         
            // Copies whatever follows the last replacement, or the whole expression when no table
            // was found.
            newExpr.Append(expr.Substring(processedIndex));

            return newExpr.ToString();
        }

        public static string ComposeTableAlias(Table tbl, SqlFormats formats)
        {
            // Inside a subquery the level is appended, so alias "Ord" at level 2 becomes "OrdSQ2".
            // A positive MaxIdentLen then cuts the alias, e.g. a limit of 5 gives "OrdSQ".
            var alias = formats.SubQueryLevel > 0 ? tbl.Alias + "SQ" + formats.SubQueryLevel : tbl.Alias;
            if (formats.MaxIdentLen > 0 && alias.Length > formats.MaxIdentLen)
            {
                alias = alias.Substring(0, formats.MaxIdentLen);
            }

            return QuoteIfNecessary(alias, formats);
        }

        /// <summary>
        /// Collects quoted field references qualified by a known table. A quoted token followed by
        /// "." is checked as an alias or table name; if it is one, the next quoted token completes
        /// the name, e.g. "[o].[Total]". Unquoted words only flush or reset the state. The check
        /// for "SELECT" is case-sensitive and returns an empty list.
        /// </summary>
        public static List<string> ExcludeFieldsFromExpr(DbModel model, string expr)
        {
            List<string> fieldNames = new List<string>();
            if (expr.Contains("SELECT")) return fieldNames;
            
            fieldNames.Clear();
            StringBuilder fieldName = new StringBuilder();
            StringBuilder fieldPrefix = new StringBuilder();
            StringBuilder fieldPostfix = new StringBuilder();
            StringTokenizer t = new StringTokenizer(expr);
            t.ProcessAIdents = true;
            string s = t.FirstToken();

            while (s != null)
            {
                var type = t.TokType;
                if (s == "." && fieldPrefix.Length > 0)
                {
                    Table table = model.Tables.FindByAlias(fieldPrefix.ToString());
                    if(table == null)
                    {
                        table = model.Tables.FindByName(fieldPrefix.ToString());
                    }
                    if (table != null)
                    {
                        // The full quoted text of the qualifier, with the dot, starts the pending
                        // field name.
                        fieldName.Append(fieldPostfix + ".");
                        fieldPostfix.Length = 0;
                        fieldPrefix.Length = 0;
                    }
                }
                else if (type == StringTokenizer.TokenType.DoubleQuotedString || type == StringTokenizer.TokenType.LiteralString || type == StringTokenizer.TokenType.SquareString)
                {
                    if (fieldName.Length > 0)
                    {
                        fieldName.Append(t.FullToken);
                        AddIntoListUnique(fieldNames, fieldName.ToString());
                        fieldName.Length = 0;
                    } 
                    else
                    {
                        // A quoted token with nothing pending becomes the candidate qualifier: its
                        // value is kept for the table lookup and its full text for the result.
                        fieldPrefix.Length = 0;
                        fieldPostfix.Length = 0;
                        fieldPrefix.Append(s);
                        fieldPostfix.Append(t.FullToken);
                    }
                }
                else if (type == StringTokenizer.TokenType.Word)
                {
                    // A plain word ends any pending name, adding it as collected so far, and drops
                    // the candidate qualifier.
                    if (fieldName.Length > 0)
                    {
                        AddIntoListUnique(fieldNames, fieldName.ToString());
                        fieldName.Length = 0;
                    }

                    fieldPostfix.Length = 0;
                    fieldPrefix.Length = 0;
                }

                s = t.NextToken();
            }
            return fieldNames;
        }

        /// <summary>
        /// Linear scan; an item that CompareToCI reports equal to newItem is not added again.
        /// </summary>
        private static void AddIntoListUnique(List<string> list, string newItem)
        {
            foreach(var item in list)
            {
                if(item.CompareToCI(newItem) == 0)
                {
                    return;
                }
            }
            list.Add(newItem);
        }
        

        /// <summary>
        /// static constructor
        /// </summary>
        static SqlUtils()
        {
            // Keys are lower-case, and IsSQLKeyWord lowers its input before the lookup. Only key
            // presence is used; the values are never read.
            sqlReservedKeywords = new Dictionary<string, bool>()
            {
                {"alter", true }, {"and", true }, {"any", true }, {"as", true },
                {"authorization", true }, {"avg", true }, {"begin", true }, {"by", true },
                {"case", true }, {"close", true }, {"column", true }, {"count", true },
                {"continue", true }, {"cross", true }, {"current", true }, {"current_date", true },
                {"current_time", true }, {"current_timestamp", true }, {"current_user", true },
                {"cursor", true }, {"database", true }, {"date", true }, {"default", true },
                {"dump", true }, {"exit", true }, {"external", true }, { "file", true },
                {"for", true }, {"from", true }, {"full", true }, {"group", true }, {"having", true },
                {"identity", true }, {"index", true }, {"inner", true }, {"insert", true },
                {"intersect", true }, {"join", true }, {"key", true }, {"left", true },
                {"like", true }, {"max", true }, {"merge", true }, {"min", true },
                {"null", true }, {"of", true }, {"off", true }, {"on", true }, {"option", true },
                {"or", true }, {"order", true }, {"outer", true }, {"percent", true },
                {"plan", true }, {"primary", true }, {"public", true }, {"right", true },
                {"rule", true }, {"schema", true }, {"select", true }, {"set", true },
                {"statistics", true }, {"sum", true }, {"system_user", true }, {"table", true },
                {"then", true }, {"to", true }, {"top", true }, {"transaction", true },
                {"type", true }, {"union", true }, {"update", true }, {"user", true },
                {"values", true }, {"view", true }, {"when", true }, {"where", true },
                {"with", true }
            };
            // Matches any character other than ASCII letters, digits and underscore; it drives
            // quoting decisions and parameter-name cleanup.
            _nonAlphaNumericRegex = new Regex(@"[^a-zA-Z0-9_]");
            // Matches "select" as a whole word in any case.
            _selectClauseRegex = new Regex(@"\bselect\b", RegexOptions.IgnoreCase);

            // Keys must be lower-case base type names without sizes, matching what
            // SqlServerTypeToDataType leaves after stripping the parentheses.
            _sqlTypeMap = new Dictionary<string, DataType>();
            _sqlTypeMap.Add("bigint", DataType.Int64);
            _sqlTypeMap.Add("numeric", DataType.Float);
            _sqlTypeMap.Add("bit", DataType.Bool);
            _sqlTypeMap.Add("smallint", DataType.Word);
            _sqlTypeMap.Add("decimal", DataType.Currency);
            _sqlTypeMap.Add("smallmoney", DataType.Currency);
            _sqlTypeMap.Add("int", DataType.Int32);
            _sqlTypeMap.Add("tinyint", DataType.Word);
            _sqlTypeMap.Add("money", DataType.Currency);
            _sqlTypeMap.Add("float", DataType.Float);
            _sqlTypeMap.Add("real", DataType.Float);
            _sqlTypeMap.Add("date", DataType.Date);
            _sqlTypeMap.Add("datetimeoffset", DataType.DateTime);
            _sqlTypeMap.Add("datetime", DataType.DateTime);
            _sqlTypeMap.Add("datetime2", DataType.DateTime);
            _sqlTypeMap.Add("smalldatetime", DataType.DateTime);
            _sqlTypeMap.Add("timestamp", DataType.DateTime);
            _sqlTypeMap.Add("time", DataType.Time);
            _sqlTypeMap.Add("char", DataType.String);
            _sqlTypeMap.Add("varchar", DataType.String);
            _sqlTypeMap.Add("text", DataType.Memo);
            _sqlTypeMap.Add("nchar", DataType.String);
            _sqlTypeMap.Add("nvarchar", DataType.String);
            _sqlTypeMap.Add("ntext", DataType.Memo);
            _sqlTypeMap.Add("binary", DataType.Blob);
            _sqlTypeMap.Add("varbinary", DataType.Blob);
            _sqlTypeMap.Add("uniqueidentifier", DataType.String);
            _sqlTypeMap.Add("xml", DataType.String);
        }
        #region SQL Clauses & keywords check

        internal static Dictionary<string, bool> sqlReservedKeywords;
        
        /// <summary>
        /// "Order Date" and "user" are quoted, the first for its space and the second as a reserved
        /// word; "Orders" is returned unchanged unless AlwaysQuote is set.
        /// </summary>
        internal static string QuoteIfNecessary(string str, SqlFormats formats)
        {
            if (formats.AlwaysQuote || NeedQuoting(str))
            {
                return formats.IdentQuote1 + str + formats.IdentQuote2;
            }
            else return str;
        }

        internal static bool NeedQuoting(string str)
        {
            // Null or empty text is never quoted.
            if (String.IsNullOrEmpty(str)) return false;

            return (ContainNonAlphaSymbols(str) || IsSQLKeyWord(str));
        }

        internal static bool IsSQLKeyWord(string s)
        {
            return sqlReservedKeywords.TryGetValue(s.ToLower(), out _);
        }

        internal static bool IsNonAlphaSymbol(char c)
        {
            // Covers whitespace, backspace and common punctuation; characters such as '(', '*',
            // '+' and '_' are not in this set.
            return ((c == ' ') ||
                    (c == '\t') ||
                    (c == '\n') ||
                    (c == '\r') ||
                    (c == '\b') ||

                    (c == '!') ||
                    (c == '#') ||
                    (c == '$') ||
                    (c == '%') ||
                    (c == '"') ||
                    (c == '\'') ||
                    (c == '&') ||
                    (c == '/') ||
                    (c == ':') ||
                    (c == '.') ||
                    (c == ';') ||
                    (c == ',') ||
                    (c == '|') ||
                    (c == '[') ||
                    (c == ']') ||
                    (c == '@') ||
                    (c == '\\') ||
                    (c == '^') ||
                    (c == '~') ||
                    (c == '-'));
        }


        private static Regex _nonAlphaNumericRegex;

        /// <summary>
        /// True for any non-null string with a character outside [A-Za-z0-9_]: "Order-Date" and
        /// "Café" match, but "Order_Date" does not.
        /// </summary>
        internal static bool ContainNonAlphaSymbols(string s)
        {
            if (s == null) return false;
            return _nonAlphaNumericRegex.IsMatch(s);
        }
        #endregion

        public static bool ContainsAggregateFunctions(string sqlExpr)
        {
            // A lower-cased substring search, so "SUM(x)" counts but "SUM (x)" with a space does
            // not.
            string checkstr = sqlExpr.ToLower();
            return checkstr.IndexOf("sum(") >= 0
              || checkstr.IndexOf("count(") >= 0
              || checkstr.IndexOf("max(") >= 0
              || checkstr.IndexOf("min(") >= 0
              || checkstr.IndexOf("avg(") >= 0
              || (checkstr.IndexOf("list(") >= 0);
        }

        public static bool HasSelectStatement(string sqlExpr)
        {
            if (sqlExpr == null) return false;

            // Null gives false. "SELECT" and "select" match as whole words, but "selected" does
            // not.
            return _selectClauseRegex.IsMatch(sqlExpr);
        }

        static Regex _selectClauseRegex;

        #region SQL parameters handling

        /// <summary>
        /// Convert string to a parameter name
        /// </summary>
        /// <param name="str">source string</param>
        /// <returns></returns>
        internal static string ToParameterName(string str)
        {
            // Removes every character outside [A-Za-z0-9_] and prefixes '@', so "Order Date"
            // becomes "@OrderDate".
            return "@" + _nonAlphaNumericRegex.Replace(str, "");
        }
        #endregion
    }
}
