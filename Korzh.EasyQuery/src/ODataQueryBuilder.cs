/*
 * Turns a Query's condition tree into an OData filter string. Build validates the query, then
 * ProcessConditionGroup walks the enabled children of the root: nested groups recurse through
 * ProcessCondition, and simple conditions go through ProcessSimpleCondition. There, each operand
 * becomes an OData literal via EqExpressionToODataString, and OperatorToODataString picks the
 * comparison or range form. Every Build writes its text into the one ODataStatement made in the
 * constructor, and GetResult and ToString read it back from there.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Korzh.EasyQuery {
    /// <summary>
    /// Writes an OData filter string from the query conditions; it has no param mode, so values are
    /// put in as literals.
    /// </summary>
    public class ODataQueryBuilder : IQueryBuilder {

        IDictionary<string, object> optionsDict;

        public IQueryFormats Formats { get; private set; } = new ODataQueryBuilderFormats();

        /// <summary>
        /// Created once in the constructor and reused; each Build overwrites its ODataQuery, so
        /// callers holding the result see the latest build.
        /// </summary>
        ODataStatement _result;

        /// <summary>
        /// Accepts an optional sign, digits with an optional fraction (or a fraction with a leading
        /// dot), an optional exponent, and surrounding spaces; e.g. "-1.5e3" and " .5 " match,
        /// while "1,5" and "0x10" do not.
        /// </summary>
        private static readonly Regex NumberLiteralRegex = new Regex(@"^\s*[-+]?(\d+(\.\d*)?|\.\d+)([eE][-+]?\d+)?\s*$");

        /// <summary>
        /// CLR types whose non-empty values must pass NumberLiteralRegex before they are written
        /// raw into the filter.
        /// </summary>
        private static readonly HashSet<Type> NumericTypes = new HashSet<Type> {
            typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal)
        };

        /// <summary>
        /// Passed to every special-date lookup, both for date macros in operands and for the
        /// DateWithin period operators.
        /// </summary>
        public bool UseUtcTime { get; set; } = true;

        public ODataQueryBuilder(Query query, IDictionary<string, object> optionsDict = null) {
            this.Query = query;
            this.optionsDict = optionsDict;
            this._result = new ODataStatement();
        }
        public Query Query { get; private set; }

        public Type ResultType => typeof(string);

        public QueryBuilderResult GetResult() {
            return _result;
        }

        /// <summary>
        /// With no enabled root condition the result is null.
        /// </summary>
        public string Build() {
            // Validation runs before anything is written, so a failing query leaves the previous
            // ODataQuery untouched.
            Query.Validate();
            // Cleared first so that text from an earlier build cannot survive when no root
            // condition is enabled.
            _result.ODataQuery = null;
            // Same test as CanBuild.
            if (Query.Root.Conditions.Any(c => c.Enabled)) {
                _result.ODataQuery = ProcessConditionGroup(Query.Root);
            } 
            return _result.ODataQuery;
        }

        public override string ToString() {
            return _result.ODataQuery;
        }

        private string ProcessCondition(Condition condition) {
            if (!condition.Enabled) return null;
            if (!condition.IsGroup) {
                return ProcessSimpleCondition(condition);
            }
            else {
                // Parentheses keep a nested group's links bound together inside the parent's link,
                // e.g. "A and (B or C)".
                return string.Format("({0})", ProcessConditionGroup(condition));
            }
        }

        /// <summary>
        /// The first enabled child seeds the result and the second loop links the rest onto it;
        /// with no enabled children the result is null.
        /// </summary>
        private string ProcessConditionGroup(Condition group) {
            

            string result = null;
            ConditionsStore subconditions = group.Conditions;

            // The index is shared by both loops; the i++ before break makes the second loop start
            // just after the seed child.
            int i = 0;
            for (; i < subconditions.Count; i++) {
                if (subconditions[i].Enabled) {
                    result = ProcessCondition(subconditions[i]);
                    i++;
                    break;
                }
            }

            for (; i < subconditions.Count; i++) {
                if (subconditions[i].Enabled) {
                    // Folds left without extra parentheses, e.g. children A, B, C under All give
                    // "A and B and C".
                    result = LinkTypeToODataString(group.Linking, result, ProcessCondition(subconditions[i]));
                }
            }

            // "not (...)" is applied for NotAll and NotAny.
            if (group.Linking == Condition.LinkType.NotAll ||
                group.Linking == Condition.LinkType.NotAny) {
                // E.g. NotAny over A and B gives "not (A or B)".
                result = string.Format("not ({0})", result);
            }

            return result;
        }

        private string ProcessSimpleCondition(Condition condition) {
            EntityAttr eA = condition.BaseAttr;
            // The entity's CLR type; EqExpressionToODataString checks it for IsEnum to decide
            // whether values pass through raw.
            Type leftType = eA.Entity.ObjType;

            // The first expression is skipped; each remaining one becomes an OData literal.
            IEnumerable<string> allExpressions = condition.Expressions.Skip(1).Select((e) => EqExpressionToODataString(leftType, e));

            // eA.Expr is written verbatim as the left operand of every operator form.
            return OperatorToODataString(condition.Operator, eA.Expr, allExpressions);
        }

        public bool CanBuild {
            get {
                return Query.Root.Conditions.Any(c => c.Enabled);
            } 
        }

        private string LinkTypeToODataString(Condition.LinkType linkType, string left, string right) {
            // All and NotAll join with "and"; every other link type joins with "or".
            string link = (linkType == Condition.LinkType.All || linkType == Condition.LinkType.NotAll) ? "and" : "or";
            return string.Format("{0} {1} {2}", left, link, right);
        }


        /// <summary>
        /// Enum and list values pass through unchanged; the other types are turned into OData
        /// literals.
        /// </summary>
        private string EqExpressionToODataString(Type leftType, EqExpression eqExr) {
            if (eqExr == null) return null;
            if (leftType.IsEnum) {
                if (eqExr.Kind == DataKind.List) {
                    return eqExr.Text;
                }
                else {
                    return eqExr.Value;
                }
            }
            else {
                // The literal form follows the expression's own DataType, not the left-hand type.
                Type valueType = Utils.GetSystemTypeByDataType(eqExr.DataType);
                string exprValue = eqExr.Value;
                if (eqExr.Kind == DataKind.List) {
                    return exprValue;
                }
                else {
                    // An unparsable guid becomes the all-zero guid instead of throwing.
                    if (valueType == typeof(Guid)) {
                        Guid gdRes;
                        try {
                            gdRes = new Guid(exprValue);
                        }
                        catch {
                            gdRes = new Guid();
                        }
                        // Written in the Guid's default hyphenated form inside guid'...'.
                        return string.Format("guid'{0}'", gdRes.ToString());
                    } else if (valueType == typeof(DateTime)) {
                        // Dates that are neither a macro nor parsable throw, as bad numbers do;
                        // the output always has a literal Z suffix, so a parsed value with an
                        // offset is turned to UTC.
                        DateTime dtRes;
                        if (Utils.MatchMacro(exprValue, out string macro)) {
                            // A macro name resolves to a computed date, honouring UseUtcTime.
                            dtRes = Utils.GetSpecialDateByName(macro, UseUtcTime);
                        }
                        else {                            
                            // Parsing uses the current culture, so the day and month order of text
                            // dates depends on the server's culture settings.
                            if (DateTime.TryParse(exprValue, CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal, out var dtVal)) {
                                dtRes = dtVal;
                            } else {
                                throw new FormatException("Invalid date value: " + exprValue);
                            }
                        }
                        // The format has no fractional seconds, so sub-second parts are dropped.
                        return string.Format("datetime'{0}'", dtRes.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                    } else if(valueType == typeof(string)) {
                        // Embedded quotes are doubled, e.g. O'Neil becomes 'O''Neil'; a null value
                        // gives ''.
                        return string.Format("'{0}'", exprValue?.Replace("'", "''"));
                    }
                    else {
                        // Non-empty numeric values must match the number pattern; the other types
                        // pass through as raw text.
                        if (valueType != null && NumericTypes.Contains(valueType)
                            && !string.IsNullOrEmpty(exprValue) && !NumberLiteralRegex.IsMatch(exprValue)) {
                            throw new FormatException("Invalid numeric value: " + exprValue);
                        }
                        // Valid numbers and non-numeric types go out unchanged, e.g. "42" stays
                        // 42.
                        return exprValue;
                    }                    
                }
            }
        }

        private string OperatorToODataString(Operator op, string left, string right) {
            // Single-operand overload: wraps the right side in a one-item array.
            return OperatorToODataString(op, left, new string[] {right});
        }

        /// <summary>
        /// Builds the exclusive upper bound for a prefix range by bumping the last character, e.g.
        /// 'abc' becomes 'abd', so "starts with abc" is ge 'abc' and lt 'abd'.
        /// </summary>
        static string Next(string input) {
            // Trim removes every leading and trailing quote, e.g. "'abc'" becomes "abc"; an empty
            // result returns "" unquoted.
            input = input.Trim('\'');
            if (String.IsNullOrEmpty(input)) return string.Empty;
            char last = input.Last();
            string rest = input.Substring(0, input.Length - 1);
            // Adds one to the last char's code, e.g. 'z' becomes '{'.
            string toAppend = char.ToString((char)(last + 1));
            return $"'{rest + toAppend}'";
        }

        /// <summary>
        /// Starts-with is written as a string range, not a function call; the contains and list
        /// operators are not supported and throw.
        /// </summary>
        private string OperatorToODataString(Operator op, string left, IEnumerable<string> expressions) {
            // With no operand expressions, right is null.
            string right = expressions.Any() ? expressions.First() : null;

            switch (op.ID) {
                case OperatorID.Contains:
                case OperatorID.NotContains:
                case OperatorID.InList:
                case OperatorID.NotInList:
                case OperatorID.ListContains:
                    throw new NotSupportedException();
                case OperatorID.StartsWith:
                    // E.g. Name starts with 'abc' gives "(Name ge 'abc') and (Name lt 'abd')".
                    return string.Format("({0} ge {1}) and ({0} lt {2})", left, right, Next(right));
                case OperatorID.NotStartsWith:
                    // Negating the whole range matches values below the prefix or at or above its
                    // bound.
                    return string.Format("not (({0} ge {1}) and ({0} lt {2}))", left, right, Next(right));
                case OperatorID.NotEqual:
                    return string.Format("{0} ne {1}", left, right);
                case OperatorID.LessThan:
                case OperatorID.DateBeforeSpecial:
                case OperatorID.DateBeforePrecise:
                case OperatorID.TimeBeforeSpecial:
                case OperatorID.TimeBeforePrecise:
                    return string.Format("{0} lt {1}", left, right);
                case OperatorID.LessOrEqual:
                    return string.Format("{0} le {1}", left, right);
                case OperatorID.GreaterThan:
                case OperatorID.DateAfterSpecial:
                case OperatorID.DateAfterPrecise:
                case OperatorID.TimeAfterSpecial:
                case OperatorID.TimeAfterPrecise:
                    return string.Format("{0} gt {1}", left, right);
                case OperatorID.GreaterOrEqual:
                    return string.Format("{0} ge {1}", left, right);
                case OperatorID.Between:
                case OperatorID.DatePeriodPrecise:
                    // A Between without a second bound degrades to a lower-bound-only test.
                    var second = expressions.Count() > 1 ? expressions.ElementAt(1) : null;
                    if (second != null) {
                        return string.Format("({0} ge {1}) and ({0} le {2})", left, right, second);
                    }
                    else {
                        return string.Format("{0} ge {1}", left, right);
                    }
                case OperatorID.DateWithinThisWeek:
                    var dStart = Utils.GetSpecialDateValue(SpecialDateTime.FirstDayOfWeek, UseUtcTime);
                    // A week window runs from the first day of the week to seven days later, with
                    // the end exclusive in Period.
                    var dEnd = dStart.AddDays(7);
                    return Period(left, dStart, dEnd);
                case OperatorID.DateWithinPrevWeek:
                    var dStart_ = Utils.GetSpecialDateValue(SpecialDateTime.FirstDayOfPrevWeek, UseUtcTime);
                    var dEnd_ = dStart_.AddDays(7);
                    return Period(left, dStart_, dEnd_);
                case OperatorID.DateWithinToday:
                    var dStart__ = Utils.GetSpecialDateValue(SpecialDateTime.Today, UseUtcTime);
                    // Today spans one day from its start.
                    var dEnd__ = dStart__.AddDays(1);
                    return Period(left, dStart__, dEnd__);
                case OperatorID.DateWithinThisMonth:
                    var dStart___ = Utils.GetSpecialDateValue(SpecialDateTime.FirstDayOfMonth, UseUtcTime);
                    // AddMonths keeps the window to one calendar month whatever its length.
                    var dEnd___ = dStart___.AddMonths(1);
                    return Period(left, dStart___, dEnd___);
                case OperatorID.DateWithinPrevMonth:
                    var dStart____ = Utils.GetSpecialDateValue(SpecialDateTime.FirstDayOfPrevMonth, UseUtcTime);
                    var dEnd____ = dStart____.AddMonths(1);
                    return Period(left, dStart____, dEnd____);
                case OperatorID.DateWithinThisYear:
                    var dStartYear_ = Utils.GetSpecialDateValue(SpecialDateTime.FirstDayOfYear, UseUtcTime);
                    // One calendar year from the first day of the year.
                    var dEndYear_ = dStartYear_.AddYears(1);
                    return Period(left, dStartYear_, dEndYear_);
                case OperatorID.DateWithinPrevYear:
                    var dStartYear = Utils.GetSpecialDateValue(SpecialDateTime.FirstDayOfPrevYear, UseUtcTime);
                    // The previous year's window ends where the current year begins.
                    var dEndYear = dStartYear.AddYears(1);
                    return Period(left, dStartYear, dEndYear);
                case OperatorID.IsNull:
                    // Null tests ignore any operand expressions.
                    return string.Format("{0} eq null", left);
                case OperatorID.IsNotNull:
                    return string.Format("{0} ne null", left);
                case OperatorID.IsTrue:
                    // IsTrue and NotTrue compare to the literal true, so NotTrue also matches null
                    // values.
                    return string.Format("{0} eq true", left);
                case OperatorID.NotTrue:
                    return string.Format("{0} ne true", left);
                default:
                    // Any other operator is treated as equality, e.g. "Price eq 10".
                    return string.Format("{0} eq {1}", left, right);
            }
        }

        /// <summary>
        /// The end is the next period's start and is exclusive, so e.g. midnight of the following
        /// day does not match Today.
        /// </summary>
        private string Period(string left, DateTime start, DateTime end) {
            // The Z suffix is literal text; the DateTime value is formatted as is, without
            // conversion.
            string startStr = string.Format("datetime'{0}'", start.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            string endStr = string.Format("datetime'{0}'", end.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            return string.Format("({0} ge {1}) and ({0} lt {2})", left, startStr, endStr);
        }
    }

    /// <summary>
    /// Result type for this builder; its Statement and ToString both return the filter text stored
    /// in ODataQuery.
    /// </summary>
    public class ODataStatement : QueryBuilderResult {

        public string ODataQuery { get; set; }

        protected override string GetStatement() {
            return ODataQuery;
        }
    }

    /// <summary>
    /// Carries no format settings; CopyFrom takes nothing from its source.
    /// </summary>
    public class ODataQueryBuilderFormats : IQueryFormats {
        public void CopyFrom(IQueryFormats source) {
        }
    }
}
