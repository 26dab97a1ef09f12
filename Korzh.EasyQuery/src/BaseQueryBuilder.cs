/*
 * Turns a condition's raw value text into an expression fragment for a query, using the
 * QueryFormats that the subclass supplies. The value's macros are expanded first, and then the
 * value is formatted by its data type. The result is either inlined as a quoted or checked
 * literal, or replaced by a generated parameter placeholder. Generated parameters live in the
 * Params list of a single QueryBuilderResult, which is created lazily through CreateResult and
 * reused by every build. SetExtraParams and ResetParamsIfNeeded decide whether generated
 * parameters from an earlier build are cleared or kept.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Korzh.EasyQuery {
    public abstract class BaseQueryBuilder : IQueryBuilder {

        private QueryBuilderResult _result;

        /// <summary>
        /// When true, every scalar value becomes a parameter, even if the caller's options do not
        /// ask for ScalarExprOptions.Parameterized.
        /// </summary>
        protected bool _isParamMode;


        protected abstract QueryBuilderResult CreateResult();

        public Query Query { get; private set; }

        private bool _needParamsReset = true;

        /// <summary>
        /// Base for generated parameter ids. If it is empty, GenNextParamId falls back to "Param"
        /// plus a counter.
        /// </summary>
        protected string condFieldName = "";

        /// <summary>
        /// Accepts plain decimal or exponent literals with optional sign and surrounding spaces,
        /// such as "-12", "3.", ".5" and "1e5". It rejects forms such as "1,5" or "0x1F".
        /// </summary>
        private static readonly Regex NumberLiteralRegex = new Regex(@"^\s*[-+]?(\d+(\.\d*)?|\.\d+)([eE][-+]?\d+)?\s*$");

        /// <summary>
        /// Used only to decide whether an inlined value has to pass NumberLiteralRegex.
        /// </summary>
        private static bool IsNumericType(DataType dataType) {
            return dataType == DataType.Byte ||
                   dataType == DataType.Word ||
                   dataType == DataType.Int32 ||
                   dataType == DataType.Int64 ||
                   dataType == DataType.Float ||
                   dataType == DataType.Currency ||
                   dataType == DataType.Autoinc ||
                   dataType == DataType.BCD;
        }

        public BaseQueryBuilder(Query query) {
            Query = query;
            // CreateFormats is virtual and is called from this constructor. An override therefore
            // runs before the derived class's constructor body, so it must not depend on fields
            // that body sets.
            Formats = CreateFormats();
        }

        protected QueryParamList QueryParams => GetResult().Params; // we always keep params inside result to. so we need to reset them on each BuildQuery

        /// <summary>
        /// Copies the caller's parameters into the result's list and turns off the reset, so they
        /// survive the next build. If a parameter id already exists, only its value is updated.
        /// Passing null turns the reset back on.
        /// </summary>
        public void SetExtraParams(QueryParamList extraParams) {
            if (extraParams != null) {
                QueryParams.CopyFrom(extraParams); 
                _needParamsReset = false;
            } else {
                _needParamsReset = true;
            }
        }

        /// <summary>
        /// Restarts the "ParamN" numbering and drops every parameter flagged as generated.
        /// Parameters flagged as not generated stay in the list.
        /// </summary>
        protected void ResetParamsIfNeeded() {
            if (_needParamsReset) {
                QueryParams.ResetParamIdGenerator();
                QueryParams.ClearGeneratedParams();
            }
        }

        protected virtual QueryFormats CreateFormats() => new QueryFormats();

        public QueryFormats Formats { get; private set; }

        IQueryFormats IQueryBuilder.Formats => Formats;

        public DataModel Model => Query.Model;

        /// <summary>
        /// Creates the result only on first use. All later builds reuse the same instance and
        /// therefore the same Params list.
        /// </summary>
        public QueryBuilderResult GetResult() {
            if (_result == null) {
                _result = CreateResult();
            }

            return _result;
        }

        public virtual Type ResultType => typeof(string);

        public override string ToString() {
             QueryBuilderResult res = GetResult();
             return res == null ? null : res.ToString();
        }


        /// <summary>
        /// Boolean macros are replaced first. The remaining macros are then matched against the
        /// text as it stood before the loop. StringBuilder.Replace swaps every occurrence at once,
        /// so a repeated macro is handled at its first match.
        /// </summary>
        protected void ProcessMacros(Condition cnd, StringBuilder sb, DataType dataType, ScalarExprOptions exprOptions) {

            ProcessDefaultMacros(sb, (exprOptions & ScalarExprOptions.Quoting) > 0);

            var macros = Utils.MacroRegex.Matches(sb.ToString());
            DataType curDataType = dataType;
            foreach (Match macro in macros) {
                string value;
                string name = macro.Groups[1].Value;
                // A special date name yields both a value and its own data type. Any other name is
                // looked up as a model macro.
                if (Utils.TryGetSpecialDate(name, Formats.UseUtcTime, out DateTime dtValue, out curDataType)) {
                    value = Utils.DateTimeToInternalFormat(dtValue, curDataType);
                } else {
                    value = Model.GetMacroValue(name).Value;
                }
                // With timezone offsets on, a DateTime condition keeps the DateTime type, so the
                // offset is applied when the macro value is formatted.
                if (Formats.UseTimezoneOffset && dataType == DataType.DateTime) {
                    curDataType = DataType.DateTime;
                }
                // An empty or null value leaves the macro text in place.
                if (!string.IsNullOrEmpty(value)) {
                    // Only the "${{...}}" form is formatted as a scalar, which means it gets
                    // quoting, a parameter or a lowercase wrapper. Other forms are pasted in as
                    // raw text.
                    if (macro.Value.StartsWith("${{")) { //macro as expression
                       value = ProcessScalarValue(cnd, value, curDataType, exprOptions);
                    }
                    sb.Replace(macro.Value, value);
                }
            }
        }

        /// <summary>
        /// Supports both the "$(true)" and "${true}" spellings. The values are quoted only when
        /// booleans are a quoted type and the caller asked for quoting. For example, with TrueValue
        /// "Y", "${true}" becomes 'Y'.
        /// </summary>
        protected void ProcessDefaultMacros(StringBuilder sb, bool quoting = false) {
            string falseValue = Formats.FalseValue;
            string trueValue = Formats.TrueValue;
            if (Formats.IsQuotedType(DataType.Bool)
                && quoting) {

                falseValue = "'" + falseValue.Replace("'", "''") + "'";
                trueValue = "'" + trueValue.Replace("'", "''") + "'";
            }
            sb.Replace("$(false)", falseValue);
            sb.Replace("$(true)", trueValue);

            sb.Replace("${false}", falseValue);
            sb.Replace("${true}", trueValue);
        }

        /// <summary>
        /// Keeps two forms of the value. resultExpr is the text to inline, formatted by type.
        /// resultValue is the raw value stored in a parameter and checked as a number. For example,
        /// Currency "10" inlines as "10" plus Formats.MoneySuffix, but the check still sees "10".
        /// </summary>
        protected virtual string ProcessScalarValue(Condition cnd, string value, DataType dataType, ScalarExprOptions exprOptions) {
            string resultExpr = value;
            string resultValue = value;
            if (dataType == DataType.Date) {
                resultExpr  = Utils.FormatDateTimeValue(resultExpr, Formats.DateFormat, dataType);
            } else if (dataType == DataType.Time) {
                resultExpr = Utils.FormatDateTimeValue(resultExpr, Formats.TimeFormat, dataType);
            } else if (dataType == DataType.DateTime) {
                int offset = Formats.UseTimezoneOffset ? cnd.Query.TimezoneOffset : 0;
                resultExpr = Utils.FormatDateTimeValue(resultExpr, Formats.DateTimeFormat, dataType, offset);
            } else if (dataType == DataType.Currency) {
                resultExpr = value + Formats.MoneySuffix;
            } else if (dataType == DataType.Bool) {
                resultValue = Utils.SafeParseBool(value).ToString();
            }

            // An empty numeric value becomes "0", and an empty Bool becomes the configured false
            // value. Other empty types stay empty.
            if (string.IsNullOrEmpty(value)) {
                if (dataType == DataType.Byte ||
                    dataType == DataType.Word ||
                    dataType == DataType.Int32 ||
                    dataType == DataType.Int64 ||
                    dataType == DataType.Float ||
                    dataType == DataType.Currency) {
                    resultExpr = "0";
                    resultValue = "0";
                } else if (dataType == DataType.Bool) {
                    resultExpr = Formats.FalseValue;
                    resultValue = "false";
                }
            }

            var _ = GetResult(); //we always need that to create a structure to store params
            if (_isParamMode || (exprOptions & ScalarExprOptions.Parameterized) > 0 ) {
                string suffix;
                // Builds the id from condFieldName and makes it unique. For example, if "Price" is
                // already taken, the id becomes "Price2", suffix is "2", and the caption becomes
                // the attribute caption plus "2".
                var param = new QueryParam(QueryParams.GenNextParamId(condFieldName, out suffix), dataType, resultValue, true);
                param.Caption = cnd.BaseAttr.Caption + suffix;
                param.EditorId = cnd.BaseAttr.DefaultEditor != null ? cnd.BaseAttr.DefaultEditor.Id : null;
                QueryParams.Add(param);
                resultExpr = GetParamExpr(param.Id);
            } else {
                // Quoted types get any embedded single quotes doubled, so O'Neil becomes
                // 'O''Neil'. Numeric types are not quoted, so a value such as "12abc" throws a
                // FormatException instead of being inlined.
                if (Formats.IsQuotedType(dataType)) {
                    resultExpr = "\'" + resultExpr.Replace("\'", "\'\'") + "\'";
                }
                else if (IsNumericType(dataType) && !NumberLiteralRegex.IsMatch(resultValue ?? "")) {
                    throw new FormatException("Invalid numeric value: " + resultValue);
                }
            }
            
            // Wraps the literal or placeholder in Formats.LowerFuncName, so case-insensitive
            // comparison works for both forms.
            if ((exprOptions & ScalarExprOptions.CaseInsensative) > 0) {
                resultExpr = Formats.LowerFuncName + "(" + resultExpr + ")";
            }
            return resultExpr;
        }

        /// <summary>
        /// Expands macros first, then treats the whole expanded text as one scalar of the given
        /// data type.
        /// </summary>
        protected string CalcScalarExpr(Condition cnd, string value, DataType dataType, ScalarExprOptions exprOptions) {
            var sb = new StringBuilder(value);
            ProcessMacros(cnd, sb, dataType, exprOptions);
            return ProcessScalarValue(cnd, sb.ToString(), dataType, exprOptions);
        }

        public virtual string GetParamExpr(string id) {
            return "@" + id;
        }
    }
}
