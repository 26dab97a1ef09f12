/*
 * Builds up the text of a WHERE-clause filter by appending fragments in the order the builder
 * supplies them, and returns the accumulated string as the statement. SQL formats and extra
 * clauses come from the owning builder. ClearAll must run before a new build, because every Add
 * call only appends.
 */
using System;

namespace Korzh.EasyQuery.Db
{
    public class FilterExpression : QueryStatement {
        private FilterExpressionBuilder _builder;
            
        private string _whereClause;

        /// <summary>
        /// The clause starts empty, so appends never see null. A null builder is rejected because
        /// Formats and ExtraClauses read through it.
        /// </summary>
        public FilterExpression(FilterExpressionBuilder builder) { 
            _whereClause = "";
            if (builder == null) {
                throw new ArgumentNullException("builder");
            }
            _builder = builder;
        }

        protected SqlFormats Formats {
            get { return _builder.Formats; }
        }

        public SqlExtras ExtraClauses {
            get { return _builder.Extras; }
        }

        public void AddToWhereClause(string s)
        {
            _whereClause += s;
        }

        /// <summary>
        /// Each condition gets a leading space, unlike AddToWhereClause, so that "(" followed by
        /// conditions " A" and " B" gives "( A" and " B".
        /// </summary>
        public void AddCondition(string s)
        {
            _whereClause = _whereClause + " " + AdjustCondition(s);
        }

        private string AdjustCondition(string s)
        {
            return s;
        }

        public void ClearAll()
        {
            ClearWhereClause();
        }

        public void ClearWhereClause()
        {
            _whereClause = "";
        }

        /// <summary>
        /// Returns the clause exactly as accumulated, with no WHERE keyword added.
        /// </summary>
        protected override string GetStatement() {
            return _whereClause;
        }

        public string FilterExpr {
            get { return GetStatement();  }
        }
    }
}
