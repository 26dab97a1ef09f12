/*
 * Turns query expressions into SQL text and gathers the tables that expressions and conditions
 * use. GetSqlExpr dispatches on the expression kind: attribute expressions defer to the
 * DbEntityAttr, aggregates fill a function template, subqueries are built by a nested
 * SqlQueryBuilder, custom SQL has its table names replaced by aliases, and anything else is
 * treated as a constant and wrapped by WrapConstExpr. The SqlFormats passed in is shared state:
 * its SubQueryLevel is adjusted around parent attributes and copied, plus one, into subquery
 * builders. The Check methods validate literal text and throw InvalidDataException when it does
 * not parse.
 */
using System;

using System.Globalization;
using System.IO;


namespace Korzh.EasyQuery.Db
{
    using EasyData; //for type DataType

    using LogType = Microsoft.Extensions.Logging.LogLevel;

    public static class SqlQueryBuilderExtensions
    {
        /// <summary>
        /// A fixed en-US culture makes the money and float checks accept '.' as the decimal point,
        /// and for money ',' as the group separator and '$', whatever the machine's culture is.
        /// </summary>
        static IFormatProvider _usFormats = CultureInfo.CreateSpecificCulture("en-US");

        /// <summary>
        /// Returns SQL string representation of EqExpression.
        /// </summary>
        /// <param name="expr">EqExpression instance.</param>
        /// <param name="formats">SqlFormats instance.</param>
        /// <param name="extras">SqlExtras instance.</param>
        public static string GetSqlExpr(this EqExpression expr, SqlFormats formats, SqlExtras extras = null)
        {
            if (expr is ParentEntityAttrExpr)
            {
                var attr = expr.Attribute as DbEntityAttr;
                string s;
                // A parent attribute belongs to the enclosing query, so inside a subquery it is
                // rendered one level up: with SubQueryLevel 2 it is formatted at level 1, and the
                // level is set back to 2 before returning. At level 0 it is rendered unchanged.
                if (formats.SubQueryLevel > 0)
                {
                    formats.SubQueryLevel--;
                    s = attr.GetSqlExpr(formats);
                    formats.SubQueryLevel++;
                    return s;
                }
                else
                {
                    return attr.GetSqlExpr(formats);
                }
            }
            else if (expr is EntityAttrExpr)
            {
                return (expr.Attribute as DbEntityAttr).GetSqlExpr(formats);
            }
            else if (expr is AggrFuncExpr)
            {
                var aggrExpr = (AggrFuncExpr)expr;
                // Without a function the template defaults to COUNT, and without an argument the
                // argument is "*". A SUM({expr1}) template with argument o.Total and IsDistinct
                // gives SUM(DISTINCT o.Total), and no function with no argument gives COUNT(*).
                // Every {expr1} in the template is replaced.
                string funcExpr = aggrExpr.Function?.SqlExpr ?? "COUNT({expr1})";
                string arg1Expr = aggrExpr.Argument != null ? aggrExpr.Argument.GetSqlExpr(formats) : "*";
                if (aggrExpr.IsDistinct)
                    arg1Expr = "DISTINCT " + arg1Expr;
                return funcExpr.Replace("{expr1}", arg1Expr);
            }
            else if (expr is QueryExpr)
            {
                var subExpr = expr as QueryExpr;
                // An empty value yields no SQL, a plain-SQL subquery is inserted verbatim, and
                // otherwise Value holds a JSON query definition that is loaded below.
                if(string.IsNullOrEmpty(expr.Value))
                    return "";
                if (subExpr.IsPlainSql)
                    return expr.Value;
                
                var subQuery = extras != null ? extras.Query.CreateSubQuery() : expr.Model.CreateQuery();
                subQuery.ID = null;
                // The async load is waited on synchronously, so a load failure surfaces as an
                // AggregateException wrapping the original error.
                subQuery.LoadFromJsonStringAsync(expr.Value, QueryReadWriteOptions.All).Wait();
                if (subQuery is DbQuery)
                {
                    if(extras != null)
                        (subQuery as DbQuery).Options.CopyFrom(extras);
                    
                    var subSqlBuilder = new SqlQueryBuilder(subQuery as DbQuery);
                    subSqlBuilder.Formats.CopyFrom(formats);
                    // The nested builder starts from the outer formats but one subquery level
                    // deeper, and it never emits column aliases.
                    subSqlBuilder.Formats.SubQueryLevel = formats.SubQueryLevel + 1;
                    subSqlBuilder.Formats.UseColumnAliases = ColumnAliasesUsage.Never;
                    if (subSqlBuilder.CanBuild)
                    {
                        // In parameter mode the nested builder is given the outer QueryParams
                        // before building parameterized SQL.
                        if (extras != null && extras.IsParamMode)
                        {
                            subSqlBuilder.QueryParams = extras.QueryParams;
                            subSqlBuilder.BuildParamSQL();
                        }
                        else
                        {
                            subSqlBuilder.BuildSQL();
                        }
                        return subSqlBuilder.Result.SQL;
                    }
                }
                
                // Reached when the loaded query is not a DbQuery or the builder reports that it
                // cannot build; the expression then contributes empty SQL.
                return "";
            }
            else if (expr is CustomSqlExpr sqlExpr)
            {

                return SqlUtils.ReplaceTablesInExprWithAliases(sqlExpr.Model as DbModel, sqlExpr.Value, formats);
            }
            else
            {
                return WrapConstExpr(expr, formats);
            }
        }

        /// <summary>
        /// Returns wrapped (by quotes, percents, etc) string representation of expression.
        /// </summary>
        /// <param name="expr">EqExpression instance.</param>
        /// <param name="formats">SqlFormats instance.</param>
        private static string WrapConstExpr(EqExpression expr, SqlFormats formats)
        {                
            string exprValue = expr.Value;
            DataType exprDataType = expr.DataType;

            if (exprDataType == DataType.Date)
            {
                exprValue = Utils.FormatDateTimeValue(exprValue, formats.DateFormat, exprDataType);
            }
            else if (exprDataType == DataType.Time)
            {
                exprValue = Utils.FormatDateTimeValue(exprValue, formats.TimeFormat, exprDataType);
            }
            else if (exprDataType == DataType.DateTime)
            {
                int roundFracSecs = 0;
                exprValue = Utils.FormatDateTimeValue(exprValue, formats.DateTimeFormat, exprDataType, roundFracSecs);
            }
            else if (exprDataType == DataType.Currency)
            {
                exprValue += formats.MoneySuffix;
            }

            // An empty numeric value becomes "0" and an empty Bool becomes FalseValue, so these
            // types get a usable literal. Empty values of other types stay empty and, for a quoted
            // type, become ''.
            if (string.IsNullOrEmpty(exprValue))
            {
                if (exprDataType == DataType.Byte || exprDataType == DataType.Word ||
                   exprDataType == DataType.Int32 || exprDataType == DataType.Int64 ||
                   exprDataType == DataType.Float || exprDataType == DataType.Currency)
                {
                    exprValue = "0";
                }
                else if (exprDataType == DataType.Bool)
                {
                    exprValue = formats.FalseValue;
                }
            }

            if (formats.IsQuotedType(exprDataType))
            {
                // Embedded single quotes are doubled, so O'Brien becomes 'O''Brien'.
                exprValue = "'" + exprValue.Replace("'", "''") + "'";
            }
            return exprValue;
        }

        /// <summary>
        /// Extracts all aliases of tables used in a given EqExpression.
        /// </summary>
        /// <param name="expr">EqExpression instance.</param>
        /// <param name="tables">Collection of table aliases.</param>
        public static void ExtractUsedTables(this EqExpression expr, TableList tables)
        {
            // Custom SQL supplies its own list of used tables and has no attribute to consult; an
            // expression with neither contributes nothing.
            if (expr is CustomSqlExpr sqlExpr)
            {
                tables.AddRange(sqlExpr.UsedTables);
                return;
            }

            var attr = expr.Attribute as DbEntityAttr;
            if (attr != null)
            {
                tables.AddRange(attr.Tables);
            }
        }

        /// <summary>
        /// Collects all aliases of tables used in a given Condition.
        /// </summary>
        /// <param name="condition">Condition instance.</param>
        /// <param name="usedTables">List of aliases of used tables (in output).</param>
        public static void CollectUsedTables(this Condition condition, TableList usedTables)
        {
            // A disabled condition contributes nothing, and for a group this also skips all its
            // nested conditions.
            if (!condition.IsEnabled) return;

            if (condition.IsGroup)
            {
                foreach (Condition subCond in condition.Conditions)
                {
                    CollectUsedTables(subCond, usedTables);
                }
            }
            else
            {
                // A leaf condition adds the operator's tables when the operator is a DbOperator,
                // plus the tables of every expression whose attribute is a DbEntityAttr; constants
                // add none.
                if (condition.Operator is DbOperator dbOp)
                {
                    usedTables.AddRange(dbOp.Tables, true);
                }

                foreach (EqExpression expr in condition.Expressions)
                {
                    if (expr.Attribute is DbEntityAttr dbAttr)
                    {
                        usedTables.AddRange(dbAttr.Tables, true);
                    }
                }
            }
        }

        /// <summary>
        /// Checks if string contains a valid integer number.
        /// </summary>
        /// <param name="value">String (sql expression) to check.</param>
        public static void CheckIfIntegerNumber(this string value)
        {
            // Uses the default integer style, which allows only an optional sign and surrounding
            // whitespace around the digits, so "1.0" and "1,000" fail, as does a value beyond the
            // Int64 range.
            if (!Int64.TryParse(value, out _))
                throw new InvalidDataException($"The value '{value}' is not a valid integer number");
        }

        /// <summary>
        /// Checks if string contains a valid money value.
        /// </summary>
        /// <param name="value">String (sql expression) to check.</param>
        public static void CheckIfMoney(this string value)
        {
            // Currency style with en-US accepts forms such as "$1,234.50" and "(5)".
            if (!Double.TryParse(value, NumberStyles.Currency, _usFormats, out _))
                throw new InvalidDataException($"The value '{value}' is not a valid amount of money");
        }

        /// <summary>
        /// Checks if string contains a valid floating-point number.
        /// </summary>
        /// <param name="value">String (sql expression) to check.</param>
        public static void CheckIfFloatNumber(this string value)
        {
            // Float style allows a sign, a decimal point and an exponent but no group separator:
            // "1.5e3" passes and "1,500" fails.
            if (!Double.TryParse(value, NumberStyles.Float, _usFormats, out _))
                throw new InvalidDataException($"The value '{value}' is not a valid floating-point number");
        }
    }
}
