/*
 * Base class for SQL query builders. It holds the query, SqlFormats, builder options, extras and a
 * QueryStatement result, and it stores generated parameters in that result's parameter list.
 * Subclasses implement Build. The shared helpers turn condition values into SQL text or parameters
 * by expanding macros first and then formatting the scalar. Other helpers replace function
 * placeholders with dialect definitions, wrap LIKE constants with wildcards and escapes, and
 * produce the SELECT, GROUP BY and ORDER BY text for a column. QueryParams goes through Result, so
 * a subclass must assign Result before any value is turned into a parameter.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using EasyData;
using Korzh.EasyQuery;

namespace Korzh.EasyQuery.Db
{
    public delegate void ConditionSqlGeneratedEventHandler(object sender, ConditionSqlGeneratedEventArgs e);

    /// <summary>
    /// SQL has a public setter, so a ConditionSqlGenerated handler can replace the text produced
    /// for a condition.
    /// </summary>
    public class ConditionSqlGeneratedEventArgs : EventArgs
    {
        public Condition Condition {get; private set;}
        public string SQL { get; set; }

        public ConditionSqlGeneratedEventArgs(Condition cond, string sql)
        {
            Condition = cond;
            SQL = sql;
        }
    }
    
    public abstract class DbQueryBuilder : IQueryBuilder
    {
        /// <summary>
        /// When true, every scalar value becomes a query parameter and AddWildSymbols does no
        /// wildcard escaping.
        /// </summary>
        protected bool _isParamMode = false;

        public abstract bool Build();

        public QueryBuilderOptions Options { get; set; } = new QueryBuilderOptions();

        protected string condFieldName = "";

        private SqlExtras _extras = new SqlExtras();

        public DbQueryBuilder(DbQuery query)
        {
            Query = query;
            Formats = new SqlFormats();

            // Extras are copied from the query's options, and the query's timezone offset is
            // copied into Options so that DateTime formatting can apply it.
            Extras.CopyFrom(query.Options);
            Options.TimezoneOffset = query.TimezoneOffset;
        }

        /// <summary>
        /// Set by AddWildSymbols whenever escaping took place and not cleared anywhere in this
        /// class, so it keeps the last escape clause.
        /// </summary>
        protected string EscapeDef { get; set; }

        public DbQuery Query { get; private set; }

        /// <summary>
        /// Reads and writes Result.Params, so Result must be set before this property is used.
        /// </summary>
        protected internal QueryParamList QueryParams
        {
            get
            {
                return Result.Params;
            }
            set
            {
                Result.Params = value;
            }
        }

        /// <summary>
        /// Restarts parameter ID numbering and removes generated parameters, so a rebuild numbers
        /// its parameters from the start again.
        /// </summary>
        protected void ResetGeneratedParams()
        {
            QueryParams.ResetParamIdGenerator();
            QueryParams.ClearGeneratedParams();
        }

        public SqlFormats Formats { get; private set; }

        Query IQueryBuilder.Query
        {
            get { return Query; }
        }

        #region Model 
        public DbModel Model
        {
            get { return (DbModel)Query.Model; }
        }
        #endregion

        public QueryStatement Result { get; protected set; }

        #region IQueryBuilder Members

        QueryBuilderResult IQueryBuilder.GetResult()
        {
            return Result;
        }

        IQueryFormats IQueryBuilder.Formats => Formats;

        Type IQueryBuilder.ResultType => StatementType;

        // PARAMETERS MODE: if true all expressions (eg. for conditions) will be created as sql parameters



        // Allows to get the type of result of query builder.
        // Usualy it is string - but could be something else
        // (e.g we may want to get Lambda Expression when generating EF Query)
        public virtual Type StatementType {
            get {
                return typeof(string);
            }  
        }
        #endregion IQueryBuilder Members

        #region Generating SQL methods

        protected virtual void ProcessFunctions(StringBuilder sb)
        {
            // Matches are taken from one snapshot of the text; group 1 is the function name and
            // group 2 its argument list.
            MatchCollection funcMatches = Utils.FunctionRegex.Matches(sb.ToString());
            for (int mi = funcMatches.Count - 1; mi >= 0; mi--)
            {
                Match m = funcMatches[mi];
                string funcName = m.Groups[1].Value;
                string funcDef;
                // Functions with no definition in Formats.SqlFunctions are left unchanged in the
                // text.
                if (Formats.SqlFunctions.TryGetValue(funcName, out funcDef))
                {
                    if (m.Groups.Count > 1)
                    {
                        // Arguments are split on commas with empty entries removed and are not
                        // trimmed. With definition LEFT($1,$2) and arguments Name,3, the result is
                        // LEFT(Name,3).
                        var Args = m.Groups[2].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int I = 0; I < Args.Length; I++)
                        {
                            funcDef = funcDef.Replace($"${I + 1}", Args[I]);
                        }
                    }

                    // Matches are replaced from the last one back, so m.Index of the snapshot
                    // still points at this match.
                    sb.Remove(m.Index, m.Length);
                    sb.Insert(m.Index, funcDef);
                }
            }
        }

        protected virtual void ProcessMacros(Condition cnd, StringBuilder sb, DataType dataType, ScalarExprOptions exprOptions)
        {
            // Default macros become boolean constants only when CreateBoolConsts is set and the
            // format quotes Bool values.
            bool isAcceptableType = exprOptions.HasFlag(ScalarExprOptions.CreateBoolConsts) && Formats.IsQuotedType(DataType.Bool);
            Model.ProcessDefaultMacros(sb, isAcceptableType, Formats.FalseValue, Formats.TrueValue);

            MatchCollection matches = Utils.MacroRegex.Matches(sb.ToString());
            DataType fieldType = dataType;
            foreach (Match m in matches)
            {
                string macroName = m.Groups[1].Value;
                string macroValue;
                DateTime dtValue;
                string dtName;

                // TryGetSpecialDate can change fieldType through ref, and the change carries over
                // to the macros processed after it.
                if (Utils.TryGetSpecialDate(macroName,Options.UseUtcTime, out dtValue, ref fieldType, out dtName))
                    macroValue = DataUtils.DateTimeToInternalFormat(dtValue, fieldType);
                else
                {
                    macroValue = Model.GetMacroValue(macroName).Value;
                }
                // With timezone offsets on and a DateTime value, the type is set back to DateTime
                // before formatting.
                if (Options.UseTimezoneOffset && dataType == DataType.DateTime)
                    fieldType = DataType.DateTime;

                // Macros that resolve to an empty value stay in the text; otherwise every
                // occurrence of the macro text is replaced.
                if (!string.IsNullOrEmpty(macroValue))
                {
                    if (exprOptions.HasFlag(ScalarExprOptions.ProcessFieldValues))
                       macroValue = ProcessScalarValue(cnd, macroValue, fieldType, exprOptions); 
                    sb.Replace(m.Value, macroValue);
                }
            }

        }
        

        // процедура " форматированного включения" значений в SQL выражения

        /// <summary>
        /// Returns an sql expression for given <c>value</c> of specified <c>dataType</c>.
        /// </summary>
        protected virtual string ProcessScalarValue(Condition cnd, string value, DataType dataType, ScalarExprOptions exprOptions, int number = 0)
        {
            // result holds the SQL literal text, while paramValue holds the raw value stored if a
            // parameter is created.
            string result = value;
            string paramValue = value;
            
            if (dataType == DataType.Date)
            {
                result = Utils.FormatDateTimeValue(result, Formats.DateFormat, dataType);
            }
            else if (dataType == DataType.Time)
            {
                result = Utils.FormatDateTimeValue(result, Formats.TimeFormat, dataType);
            }
            else if (dataType == DataType.DateTime)
            {
                int dTimezoneOffset = Options.UseTimezoneOffset ? Options.TimezoneOffset : 0;
                result = Utils.FormatDateTimeValue(result, Formats.DateTimeFormat, dataType, dTimezoneOffset);
            }
            else if (dataType == DataType.Currency)
            {
                SqlQueryBuilderExtensions.CheckIfMoney(value);
                // The money suffix is appended to the value as given, after the check call.
                result = value + Formats.MoneySuffix;
            }
            else if (dataType == DataType.Bool)
            {
                paramValue = Utils.SafeParseBool(value).ToString();
            }
            else if (DataTypeList.IntegerDataTypes.Contains(dataType))
            {
                SqlQueryBuilderExtensions.CheckIfIntegerNumber(value);
            }
            else if (DataTypeList.FloatDataTypes.Contains(dataType))
            {
                SqlQueryBuilderExtensions.CheckIfFloatNumber(value);
            }

            // Empty numeric values become 0; for an empty Currency value the suffix appended above
            // is overwritten by this 0. An empty Bool becomes the format's false value.
            if (string.IsNullOrEmpty(value))
            {
                if (dataType == DataType.Byte || dataType == DataType.Word || dataType == DataType.Int32 ||
                     dataType == DataType.Int64 || dataType == DataType.Float || dataType == DataType.Currency)
                {
                    result = "0";
                    paramValue = "0";
                }
                else if (dataType == DataType.Bool)
                {
                    result = Formats.FalseValue;
                    paramValue = "false";
                }
            }

            // In parameter mode the value becomes a parameter whose ID comes from the attribute's
            // ID base and number. Its caption is the attribute caption plus the generator's extra
            // text, and the SQL holds only the parameter expression.
            if (_isParamMode || exprOptions.HasFlag(ScalarExprOptions.CreateAsParam))
            {
                string textExt = "";
                QueryParam param = new QueryParam(QueryParams.GenNextParamId(cnd.BaseAttr.GetParamIdBase(), number, out textExt), dataType, paramValue, true);
                param.Caption = cnd.BaseAttr.Caption + textExt;
                param.EditorId = cnd.BaseAttr.DefaultEditor?.Id;
                QueryParams.Add(param);
                result = GetParamExpr(param.Id);
            }
            else if (Formats.IsQuotedType(dataType))
            {
                // Quoted types get their single quotes doubled, so O'Brien becomes 'O''Brien'.
                result = "'" + result.Replace("'", "''") + "'";
            }

            // Lower-casing wraps the final text, whether it is a quoted literal or a parameter
            // expression.
            if (exprOptions.HasFlag(ScalarExprOptions.LowerCaseValueInsteadField) && DataTypeList.StringDataTypes.Contains(dataType))
            {
                result = Formats.LowerFuncName + "(" + result + ")";
            }

            return result;
        }

        /// <summary>
        /// Macros are expanded before the scalar formatting, so a macro's value is itself formatted
        /// and can become a parameter.
        /// </summary>
        protected string CalcScalarExpr(Condition cnd, string value, DataType dataType, ScalarExprOptions exprOptions, int number = 0)
        {
            StringBuilder sb = new StringBuilder(value);

            ProcessMacros(cnd, sb, dataType, exprOptions);

            return ProcessScalarValue(cnd, sb.ToString(), dataType, exprOptions, number);

        }

        /// <summary>
        /// Prefixes the ID with @; subclasses override this for dialects with another parameter
        /// syntax.
        /// </summary>
        public virtual string GetParamExpr(string id) 
        {
            return "@" + id;
        }
        #endregion

        #region wildsymbols

        internal string AddWildSymbols(Operator op, string s)
        {
            string ws1 = Formats.WildcardAny.ToString();
            string ws2 = Formats.WildcardSingle.ToString();
            bool IsEscaped = false;

            // Escaping happens only outside parameter mode, when an escape symbol is set and the
            // operator's format uses the {ws} placeholder.
            if (!_isParamMode && !string.IsNullOrEmpty(Formats.EscapeSymbol) && op.ConstValueFormat.IndexOf("{ws}") >= 0)
            {
                if (s.IndexOf(ws1) >= 0)
                {
                    // Existing escape symbols are doubled before wildcards are prefixed. With
                    // escape symbol backslash, WildcardAny % and format {const}{ws}, 50% becomes
                    // 50\%%.
                    s = s.Replace(Formats.EscapeSymbol, Formats.EscapeSymbol + Formats.EscapeSymbol);
                    s = s.Replace(ws1, Formats.EscapeSymbol + ws1);
                    IsEscaped = true;
                }
                if (s.IndexOf(ws2) >= 0)
                {
                    // Skips doubling when it was already done for WildcardAny, so escape symbols
                    // are not doubled twice.
                    if (!IsEscaped)
                    {
                        s = s.Replace(Formats.EscapeSymbol, Formats.EscapeSymbol + Formats.EscapeSymbol);
                    }
                    s = s.Replace(ws2, Formats.EscapeSymbol + ws2);
                    IsEscaped = true;
                }
            }

            string Result = op.ConstValueFormat.Replace("{const}", s).Replace("{ws}", ws1);
            if (IsEscaped)
            {
                EscapeDef = " ESCAPE '" + Formats.EscapeSymbol + "'";
            }
            return Result;
        }
        #endregion

        #region generateExpressions_withFormats
        public SqlExtras Extras { get { return _extras; } }
        public string GetGroupByExpr(Column column, SqlFormats formats)
        {
            // Cast yields null for non-DbEntityAttr attributes; only custom SQL expressions may
            // lack one.
            DbEntityAttr DbAttr = column.Expr.Attribute as DbEntityAttr; //NOTE: Cast could return nothing for CustomSqlExpression
            bool isCustomExpr = column.Expr is CustomSqlExpr;

            if (DbAttr == null && !isCustomExpr)
                throw new InvalidOperationException("Can't get GROUP BY expression for a non-DbEntityAttr");

            string expr = column.Expr.GetSqlExpr(formats);

            bool isVirtual = (DbAttr != null && DbAttr.IsVirtual && !DbAttr.IsAggregate);

            // Uses a field list when the format cannot group by calculated columns for a virtual
            // non-aggregate or custom expression, or whenever the expression has a subquery.
            if (!formats.GroupByCalcColumns && (isVirtual || isCustomExpr) 
                || column.Expr.HasSubQuery)
            {
                // The fields found in the expression are joined with commas and used in place of
                // the expression itself.
                List<string> lstFlds = SqlUtils.ExcludeFieldsFromExpr((DbModel)column.Model, expr);
                StringBuilder sb = new StringBuilder(100);
                foreach (string fld in lstFlds)
                {
                    if (sb.Length > 0)
                        sb.Append(",");
                    sb.Append(fld);
                }

                return sb.ToString();
            }
            else 
            {
                return expr;
            }
        }
                
        public string GetOrderByExpr(Column column,  int colNum, SqlFormats formats)
        {
            string result;

            DbEntityAttr DbAttr = column.Expr.Attribute as DbEntityAttr;
            // A plain non-aggregate attribute sorts by its raw expression without its custom
            // function.
            if (DbAttr != null && !DbAttr.UseCustomFuncInOrderBy && !column.IsAggregate)
            {
                result = DbAttr.GetSqlExprWithoutCustomFunc(formats);
            }
            else if (!column.IsJustSorting && !formats.LegacyPaging)
            {
                // Column numbers are used only when colNum is positive; otherwise aliases or the
                // full expression are used, depending on the style.
                if (formats.OrderByStyle == OrderByStyles.Numbers && colNum > 0)
                {
                    result = colNum.ToString();
                }
                else if (formats.OrderByStyle == OrderByStyles.Aliases && column.UseAlias(formats))
                {
                    result = column.GetAlias(formats);
                }
                else
                {
                    result = column.Expr.GetSqlExpr(formats);
                }
            }
            else
            {
                result = column.Expr.GetSqlExpr(formats);
            }

            // Descending columns get DESC appended, whichever form was chosen.
            if (column.Sorting == SortDirection.Descending)
                result += " DESC";

            return result;
        }

        public string GetSelectExpr(Column column, SqlFormats formats)
        {
            string ifSql = column.Expr.GetSqlExpr(formats);
            if (column.UseAlias(formats))
            {
                // The alias is added only when the column says to use one under these formats.
                ifSql += " AS " + column.GetAlias(formats);
            }
            return ifSql;
        }

        #endregion

        #region Events
        public event ConditionSqlGeneratedEventHandler ConditionSqlGenerated;

        /// <summary>
        /// Returns whether any handler ran, so the caller knows whether e.SQL may have been
        /// changed.
        /// </summary>
        internal virtual bool OnConditionSqlGenerated(ConditionSqlGeneratedEventArgs e)
        {
            if (ConditionSqlGenerated != null)
            {
                ConditionSqlGenerated(this, e);
                return true;
            }
            return false;
        }
        #endregion

    }


}
