/*
 * Turns a query's condition tree into a SQL filter expression by walking it recursively and
 * writing text into its own FilterExpression result. Build resets a private copy of the SQL
 * formats in filter mode and clears the result. It then walks down from Query.Root. Each group
 * becomes a parenthesised list joined by OR or AND. Each leaf condition fills its operator's
 * template with its computed operand values, then runs macro processing.
 */
using System;
using System.Text;

using EasyData;
using Microsoft.Extensions.Logging;

namespace Korzh.EasyQuery.Db {
    public class FilterExpressionBuilder : DbQueryBuilder {
        private SqlFormats _formats = new SqlFormats();
        /// <summary>
        /// The builder creates its own result and passes itself in, so the result reads formats and
        /// extras back through this builder.
        /// </summary>
        public FilterExpressionBuilder(DbQuery query) : base(query) {
            Result = new FilterExpression(this);
        }

        public FilterExpression Result { 
            get { 
                return (FilterExpression) base.Result;
            } 
            set { 
                base.Result = value;  
            }
        }

        /// <summary>
        /// False when there is no root or no used table. Otherwise true when there are selected
        /// columns, sorted-only columns, or at least one enabled top-level condition.
        /// </summary>
        public bool CanBuild {
            get {
                if (Query.Root == null || Query.GetUsedTables().Count == 0) return false;
                if (Query.Columns.Count > 0) return true;
                if (Query.JustSortedColumns.Count > 0) return true;
                for (int i = 0; i < Query.Root.Conditions.Count; i++) {
                    if (Query.Root.Conditions[i].IsEnabled) return true;
                }
                return false;
            }
        }

        public override bool Build() {
            ResetFilterBuilder();
            Result.ClearAll();
            ProcessConditionGroup(Query.Root, "");
            return true;
        }

        /// <summary>
        /// The filter works on a copy of the formats with FilterMode set, so the base Formats
        /// object is left unchanged.
        /// </summary>
        protected void ResetFilterBuilder() 
        {
            _formats.CopyFrom(Formats);
            _formats.FilterMode = true;
        }

        /// <summary>
        /// A group without child conditions writes nothing. Otherwise the first enabled child opens
        /// "(" or "NOT (", and each later enabled child is preceded by the separator. The group is
        /// closed only if some child was written. For example, an And group with A and B gives "( A
        /// AND  B )". ident grows by two spaces per nesting level.
        /// </summary>
        private void ProcessConditionGroup(Condition predicate, string ident)
        {
            if (predicate.Conditions.Count == 0) {
                return;
            }
            string s;
            switch (predicate.Linking) {
                case Condition.LinkType.Or:
                case Condition.LinkType.OrNot:
                    s = " OR ";
                    break;
                case Condition.LinkType.And:
                case Condition.LinkType.AndNot:
                    s = " AND ";
                    break;
                default:
                    s = " AND ";
                    break;
            }
            TableList tableList = new TableList();
            bool flag = false;
            foreach (Condition condition in predicate.Conditions) {
                if (!condition.IsEnabled) {
                    continue;
                }
                if (flag) {
                    Result.AddToWhereClause(s);
                }
                if (!flag) {
                    string s1;
                    if (predicate.Linking == Condition.LinkType.OrNot || predicate.Linking == Condition.LinkType.AndNot) {
                        s1 = "NOT (";
                    } else {
                        s1 = "(";
                    }
                    Result.AddToWhereClause(s1);
                }
                flag = true;
                if (condition.IsGroup) {
                    ProcessConditionGroup(condition, ident + "  ");
                } else {
                    // The list is cleared for each leaf so it holds only that condition's tables.
                    tableList.Clear();
                    condition.CollectUsedTables(tableList);
                    StringBuilder stringBuilder = new StringBuilder(condition.Operator.Expr);
                    // Placeholders are numbered from 1. Expression 0 fills "{expr1}" with its
                    // computed value and "{expr1.field}" with its attribute's Expr, or an empty
                    // string if it has no attribute. EscapeDef is reset before each expression, so
                    // only the escape text set for that expression is appended.
                    for (int i = 0; i < condition.Expressions.Count; i++) {
                        EscapeDef = String.Empty;
                        EqExpression expression = condition.Expressions[i];
                        string str = CalcOneExpr(condition, i);
                        string expr = "";
                        EntityAttr field = expression.Attribute;
                        if (field != null) {
                            expr = field.Expr;
                        }
                        stringBuilder.Replace("{expr" + (i + 1) + "}", str);
                        stringBuilder.Replace("{expr" + (i + 1) + ".field}", expr);
                        stringBuilder.Append(EscapeDef);
                    }
                    ScalarExprOptions opts = ScalarExprOptions.NoAdjust;
                    if (condition.IsParameterized) opts |= ScalarExprOptions.Parameterized;
                    ProcessMacros(condition, stringBuilder, condition.DefaultOperand.DataType, opts | ScalarExprOptions.SimpleFilter);
                    Result.AddCondition(ident + stringBuilder.ToString());
                }
            }
            if (flag) Result.AddToWhereClause(" )");
        }

        /// <summary>
        /// Returns the raw Value unless a case below rewrites it. Operands after the first that are
        /// not entity attributes get the operator's wild symbols. A constant list is split on ','
        /// or ';', and each item becomes its own scalar with argument index 1, 2 and so on. A
        /// single constant value uses index 0. A non-constant operand under a case-insensitive
        /// operator becomes the lower function applied to its SQL expression.
        /// </summary>
        private string CalcOneExpr(Condition cnd, int expIndex)
        {
            ScalarExprOptions opts = ScalarExprOptions.None;
            if (cnd.Operator.CaseInsensitive) opts |= ScalarExprOptions.CaseInsensitive;
            EqExpression expression = cnd.Expressions[expIndex];
            string strResult = expression.Value;
            if (expIndex > 0 &&  !(expression is EntityAttrExpr)) {
                strResult = AddWildSymbols(cnd.Operator, strResult);
            }
            if (expression is ConstExpr) {
                if (expression.Kind == DataKind.SvList) {
                    String delimChars = ",;";
                    //split to tokens
                    StringTokenizer tokenizer = new StringTokenizer(new StringBuilder(strResult), delimChars, "");
                    StringBuilder res = new StringBuilder(strResult.Length);
                    int argidx = 1;
                    string token = tokenizer.FirstToken();
                    while (token != null) {
                        // Tokens found within the delimiter set are skipped, so "a;b" yields two
                        // scalars joined by a comma.
                        if (delimChars.IndexOf(token) < 0) {
                            if (res.Length > 0) res.Append(",");
                            res.Append(CalcScalarExpr(cnd, token, expression.DataType, opts, argidx));
                            argidx++;
                        }
                        token = tokenizer.NextToken();
                    }
                    strResult = res.ToString();
                } else if (expression.Kind == DataKind.Value) {
                    strResult = CalcScalarExpr(cnd, strResult, expression.DataType, opts, 0);
                }
            } else { 
                string sqlexpr = expression.GetSqlExpr(_formats, null);

                if (cnd.Operator.CaseInsensitive) {
                    strResult = _formats.LowerFuncName + "(" + sqlexpr + ")";
                }
            }
            return strResult;
        }


        #region Events
        public event ConditionSqlGeneratedEventHandler CondSqlGen;

        /// <summary>
        /// The event is raised only when a handler is attached.
        /// </summary>
        protected virtual void OnCondSqlGen(ConditionSqlGeneratedEventArgs e) {
            if (CondSqlGen != null)
                CondSqlGen(this, e);
        }

        #endregion
    }
}
