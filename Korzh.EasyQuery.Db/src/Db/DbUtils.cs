/*
 * Static helpers that map type names from entity model metadata and SQL Server column definitions
 * to the library's DataType, and map DataType to an ADO.NET DbType. They also decide whether an
 * identifier needs quoting, using a reserved-keyword dictionary and a character regex. The SQL
 * type dictionary is filled by the static constructor before any member runs; the keyword
 * dictionary and regex come from field initializers. Names that are not recognized fall back to
 * DataType.Unknown or DbType.String instead of raising an error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace Korzh.EasyQuery.Db
{
    public static class DbUtils {

        /// <summary>
        /// The switch matches exact, case-sensitive names, so "int32" or an unlisted name such as
        /// "Int64" returns DataType.Unknown.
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
            }
            return DataType.Unknown;
        }

        /// <summary>
        /// Keys are lower-case and the dictionary uses the default case-sensitive comparer, so
        /// "NVARCHAR" finds no entry and maps to Unknown.
        /// </summary>
        static Dictionary<string, DataType> sqlTypeMap = null;

        private static void fillSqlTypeMap()
        {
            // Dictionary.Add throws ArgumentException on a repeated key, so each SQL type name may
            // appear only once in this method.
            sqlTypeMap = new Dictionary<string, DataType>();

            //int & bool
            sqlTypeMap.Add("bigint", DataType.Int64);
            // "numeric" maps to Float, while "decimal" below maps to Currency.
            sqlTypeMap.Add("numeric", DataType.Float);
            sqlTypeMap.Add("bit", DataType.Bool);
            sqlTypeMap.Add("smallint", DataType.Word);
            sqlTypeMap.Add("decimal", DataType.Currency);
            sqlTypeMap.Add("smallmoney", DataType.Currency);
            sqlTypeMap.Add("int", DataType.Int32);
            // Both tinyint and smallint map to Word.
            sqlTypeMap.Add("tinyint", DataType.Word);
            sqlTypeMap.Add("money", DataType.Currency);

            //float
            sqlTypeMap.Add("float", DataType.Float);
            sqlTypeMap.Add("real", DataType.Float);

            //datetime
            sqlTypeMap.Add("date", DataType.Date);
            // Datetimeoffset is mapped to a date-time type.
            sqlTypeMap.Add("datetimeoffset", DataType.DateTime);
            sqlTypeMap.Add("datetime", DataType.DateTime);
            sqlTypeMap.Add("datetime2", DataType.DateTime);
            sqlTypeMap.Add("smalldatetime", DataType.DateTime);
            sqlTypeMap.Add("timestamp", DataType.DateTime);
            sqlTypeMap.Add("time", DataType.Time);

            //text
            sqlTypeMap.Add("char", DataType.String);
            sqlTypeMap.Add("varchar",  DataType.String);
            sqlTypeMap.Add("text",  DataType.Memo);
            sqlTypeMap.Add("nchar",  DataType.String);
            sqlTypeMap.Add("nvarchar",  DataType.String);
            sqlTypeMap.Add("ntext",  DataType.Memo);
            sqlTypeMap.Add("binary", DataType.Blob);
            sqlTypeMap.Add("varbinary", DataType.Blob);

            // GUID and XML columns are treated as plain strings.
            sqlTypeMap.Add("uniqueidentifier", DataType.String);
            sqlTypeMap.Add("xml", DataType.String);
        }

        /// <summary>
        /// Converts SQL types into the internal data types
        /// </summary>
        /// <param name="sqlType">Sql type in the string form</param>
        public static DataType SqlServerTypeToDataType(string sqlType)
        {
            // The greedy pattern removes everything from the first '(' to the last ')', so
            // "nvarchar(50)" becomes "nvarchar" and "decimal(18, 2)" becomes "decimal". A space
            // before the parenthesis stays, so "varchar (50)" becomes "varchar " and maps to
            // Unknown. A null sqlType makes Regex.Replace throw ArgumentNullException.
            sqlType = Regex.Replace(sqlType, @"\(.*\)", "");
            if (sqlTypeMap.ContainsKey(sqlType))
                return sqlTypeMap[sqlType];

            return DataType.Unknown;
        }

        /// <summary>
        /// Only key presence matters: every value is true and IsSQLKeyWord ignores the value it
        /// gets back. Keys are lower-case because lookups lower-case the input first.
        /// </summary>
        internal static Dictionary<string, bool> sqlReservedKeywords = new Dictionary<string, bool>
           {
                {"alter", true},
                {"and", true},
                {"any", true},
                {"as", true},
                {"authorization", true},
                {"avg", true},
                {"begin", true},
                {"by", true},
                {"case", true},
                {"close", true},
                {"column", true},
                {"count", true},
                {"continue", true},
                {"cross", true},
                {"current", true},
                {"current_date", true},
                {"current_time", true},
                {"current_timestamp", true},
                {"current_user", true},
                {"cursor", true},
                {"database", true},
                {"date", true},
                {"default", true},
                {"dump", true},
                {"exit", true},
                {"external", true},
                {"file", true},
                {"for", true},
                {"from", true},
                {"full", true},
                {"group", true},
                {"having", true},
                {"identity", true},
                {"index", true},
                {"inner", true},
                {"insert", true},
                {"intersect", true},
                {"join", true},
                {"key", true},
                {"left", true},
                {"like", true},
                {"max", true},
                {"merge", true},
                {"min", true},
                {"null", true},
                {"of", true},
                {"off", true},
                {"on", true},
                {"option", true},
                {"or", true},
                {"order", true},
                {"outer", true},
                {"percent", true},
                {"plan", true},
                {"primary", true},
                {"public", true},
                {"right", true},
                {"rule", true},
                {"schema", true},
                {"select", true},
                {"set", true},
                {"statistics", true},
                {"sum", true},
                {"system_user", true},
                {"table", true},
                {"then", true},
                {"to", true},
                {"top", true},
                {"type", true},
                {"union", true},
                {"update", true},
                {"user", true},
                {"values", true},
                {"view", true},
                {"when", true},
                {"where", true},
                {"with", true}
            };

        /// <summary>
        /// Matches any character other than an ASCII letter, digit or underscore, so spaces,
        /// punctuation and non-ASCII letters all count.
        /// </summary>
        static Regex _nonAlphaNumericRegex = new Regex(@"[^a-zA-Z0-9_]");

        static DbUtils()
        { 
            // The static constructor runs before the first use of any static member, so sqlTypeMap
            // is filled before SqlServerTypeToDataType can read it.
            fillSqlTypeMap();
        }

        /// <summary>
        /// Examples: "Order Details" returns true because of the space, "select" returns true as a
        /// keyword, "Orders" returns false, and null returns false before any lookup.
        /// </summary>
        internal static bool NeedQuoting(string s)
        {
            if (s == null) 
                return false;
            return (ContainNonAlphaSymbols(s) || IsSQLKeyWord(s));
        }

        internal static bool IsSQLKeyWord(string s)
        {
            bool res = false;
            // Lower-cases the text before the lookup, so "SELECT" and "Select" both match; a null
            // s would throw here, which is why NeedQuoting checks for null first.
            return sqlReservedKeywords.TryGetValue(s.ToLower(), out res);
        }

        /// <summary>
        /// Checks a fixed list of characters only, so characters such as '*' or '(' return false
        /// here although the regex in ContainNonAlphaSymbols does count them.
        /// </summary>
        internal static bool IsNonAlphaSymbol(char c)
        {
            return (c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\b' ||
                  c == '!' || c == '#' || c == '$' || c == '%' || c == '"' ||
                  c == '\'' || c == '&' || c == '/' || c == ':' || c == '.' ||
                  c == ';' || c == ',' || c == '|' || c == '[' || c == ']' ||
                  c == '@' || c == '\\' || c == '^' || c == '~' || c == '-');
        }

        internal static bool ContainNonAlphaSymbols(string s)
        {
            if (s == null)
                return false;
            return _nonAlphaNumericRegex.IsMatch(s);
        }

        internal static bool ContainsAggregateFunctions(string sqlExpr)
        {
            // Plain substring search on the lower-cased text: a function name counts only when '('
            // follows it directly, so "SUM(Price)" returns true and "SUM (Price)" returns false.
            var s = sqlExpr.ToLower();
            return s.IndexOf("sum(") >= 0 || s.IndexOf("count(") >= 0 || s.IndexOf("max(") >= 0 ||
                    s.IndexOf("min(") >= 0 || s.IndexOf("avg(") >= 0 || s.IndexOf("list(") >= 0;
        }

        public static DbType DataTypeToDbType(DataType dt)
        {
            switch (dt)
            {
                case DataType.Byte:
                    return DbType.Byte;
                case DataType.Bool:
                    return DbType.Boolean;
                case DataType.Blob:
                    return DbType.Binary;
                case DataType.Currency:
                    return DbType.Currency;
                case DataType.Date:
                    return DbType.Date;
                case DataType.DateTime:
                    return DbType.DateTime;
                case DataType.FixedChar:
                    return DbType.StringFixedLength;
                case DataType.Float:
                    return DbType.Double;
                case DataType.Int32:
                // Autoinc shares the Int32 mapping.
                case DataType.Autoinc:
                    return DbType.Int32;
                case DataType.Int64:
                    return DbType.Int64;
                case DataType.String:
                    return DbType.String;
                case DataType.Time:
                    return DbType.Time;
                case DataType.Word:
                    // Word maps to an unsigned 16-bit DbType.
                    return DbType.UInt16;
            }
            // Every DataType not listed above, for example Memo or Unknown, falls back to
            // DbType.String.
            return DbType.String;
        }
    }
}
