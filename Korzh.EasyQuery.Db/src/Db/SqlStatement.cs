/*
 * Holds the SQL clauses that a query builder fills in, and assembles them into the final query and
 * a row-count query. SqlStatement keeps each clause as a separate string, and its Add methods
 * append conditions to those strings. GetSql joins the clauses using the builder's end-of-line
 * symbol and leaves out empty WHERE, GROUP BY, HAVING and ORDER BY parts. SQL and CountSQL return
 * text assigned through their setters if there is any, and otherwise build it from the clauses.
 * ResultTableNode forms a tree of result tables, and join conditions are attached to the parent
 * links of that tree.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace Korzh.EasyQuery.Db
{
    using LogType = Microsoft.Extensions.Logging.LogLevel;

    /// <summary>
    /// The main type used to represent and handle Sql statements
    /// </summary>
    /// Represents generated SQL Statement object
    public class SqlStatement: QueryStatement, ISqlStatement
    {
        private SqlQueryBuilder _builder;

        #region Constructor, destructor
        /// <summary>
        /// Formats, Extras and Portion are read from the builder at every build, so changes made to
        /// the builder later still appear in the generated SQL.
        /// </summary>
        public SqlStatement(SqlQueryBuilder builder)
            : base()
        {

            if (builder == null)
                throw new ArgumentNullException("builder");

            _builder = builder;
        }
        #endregion
        #region Properies

        public DbQuery Query => _builder.Query; 

        public string SelectClause { get; set; } = "";
        
		public string FromClause { get; set; } = "";

        public string WhereClause { get; set; } = "";

        public string GroupClause { get; set; } = "";

        public string HavingClause { get; set; } = "";

        public string OrderClause { get; set; } = "";

        public ResultTableNode RootNode { get; set; }
        #endregion
        
        public string GetAsSection()
        {
            return _builder.Formats.UseAsInFrom? "AS " : "";
        }
        
        public string GetCountTableAlias()
        {
            return "TMPCNTTBL";
        }
        #region Methods
        /// <summary>
        /// Appends the text as given, so the caller supplies any spacing or AND/OR connectors.
        /// </summary>
        public void AddToWhereClause(string s)
        {
            WhereClause += s;
        }

        public void AddToHavingClause(string s)
        {
            HavingClause += s;
        }

        /// <summary>
        /// Unlike AddToWhereClause, puts the end-of-line symbol before the condition.
        /// </summary>
        public void AddCondition(string s)
        {
            var eol = _builder.Formats.GetEolSymbol();
            WhereClause += eol + s;
        }

        public void AddHavingCondition(string s)
        {
            HavingClause += " " + s;
        }

		/// <summary>
        /// Set all clauses as empty strings
        /// </summary>
        public void ClearAll()
        {
            FromClause = "";
            HavingClause = "";
            WhereClause = "";
            SelectClause = "";
            GroupClause = "";
            OrderClause = "";

            // Drops the text assigned through SQL so that SQL is built again; text assigned
            // through CountSQL is kept.
            _sql = null;
        }

        internal void AddToAppropriateJoin(Table table, string condExpr)
        {
            // RootNode must be set before this is called.
            AddJoinToAppropriateResultTable(this.RootNode, table, condExpr);
        }

        /// <summary>
        /// Searches depth-first: first this node's parent links, then each child in list order. The
        /// first link that contains the table receives the condition. If no link matches anywhere,
        /// the method returns false and the condition is not added.
        /// </summary>
        internal bool AddJoinToAppropriateResultTable(ResultTableNode resultNode, Table table, string condExpr)
        {
            foreach (var link in resultNode.LinksToParents)
            {
                if (link.ContainsTable(table))
                {
                    link.AddConditionExpr(condExpr);
                    return true;
                };
            }

            foreach (var node in resultNode.ChildNodes)
            {
                if (AddJoinToAppropriateResultTable(node, table, condExpr))
                    return true;
            }

            return false;
        }

        public virtual string GetSql(string selectExpr, string orderExpr)
        {
            var eol = _builder.Formats.GetEolSymbol();
            var sqlBuilder = new StringBuilder("SELECT " + selectExpr + " " + eol);
            // FROM is always written, even when FromClause is empty.
            sqlBuilder.Append("FROM " + FromClause + eol);
            
            if (!String.IsNullOrEmpty(WhereClause))
                sqlBuilder.Append("WHERE" + eol + WhereClause + eol);

            if (!String.IsNullOrEmpty(GroupClause))
                sqlBuilder.Append("GROUP BY " + GroupClause + eol);

            if (!String.IsNullOrEmpty(HavingClause))
                sqlBuilder.Append("HAVING " + HavingClause + eol);

            if (!String.IsNullOrEmpty(orderExpr))
                sqlBuilder.Append("ORDER BY " + orderExpr + eol);

            // With legacy paging, the limit is applied by the row-number wrapper in SQL, so no
            // LIMIT line is added here.
            if(!_builder.Formats.LegacyPaging) {
                if (!string.IsNullOrEmpty(_builder.Extras.LimitClause))
                    sqlBuilder.Append("LIMIT " + _builder.Extras.LimitClause + eol);
            }
            return sqlBuilder.ToString();
        }

        public string BuiltSQL { get; internal set; }
        
        private string _sql;

        public virtual String SQL
        {
            get
            {
                // A null check, so an assigned empty string is returned as is.
                if (_sql != null) return _sql;

                // Example with Offset 20 and Limit 10: the outer filter is "alias > 20 AND alias
                // <= 30", which keeps rows 21 to 30. The inner query is built without ORDER BY.
                if (_builder.Formats.LegacyPaging && _builder.Portion.Limit > 0)
                {
                    return "SELECT * FROM (\n "
                           + GetSql(SelectClause, "")
                           + ") BASERSLTSET \n"
                           + String.Format("WHERE {0} > {1} AND {2} <= {3}",
                                RowNumberAlias, _builder.Portion.Offset, RowNumberAlias, (_builder.Portion.Offset + _builder.Portion.Limit));

                }
                else
                {
                    return GetSql(SelectClause, OrderClause);
                }
            }

            set
            {
                _sql = value;
            }
        }
        
        private string _countSql;

        public virtual String CountSQL
        {
            get
            {
                // An empty string set here is ignored and the count query is built instead.
                if (!string.IsNullOrEmpty(_countSql))
                    return _countSql;

                if (!string.IsNullOrEmpty(SelectClause))
                {
                    // A specific select list is wrapped in a subquery so that rows are counted
                    // after it is applied. A "*" select is counted directly by replacing the
                    // select list. ORDER BY is omitted in both cases, and an empty SelectClause
                    // gives "".
                    if (SelectClause != "*")
                    {
                        return "SELECT COUNT(*) AS TTLRECCNT" +
                                " FROM (\n" + GetSql(SelectClause, "") + "\n) " 
                                + GetAsSection() + GetCountTableAlias();
                    }
                    else
                    {
                        return GetSql("COUNT(*) AS TTLRECCNT", "");
                    }
                }
                return "";
            }

            set
            {
                _countSql = value;
            }
        }

        public override string ToString()
        {
            return SQL;
        }

        protected override string GetStatement()
        {
            return SQL;
        }
        #endregion
        #region properties
        public bool HasChunkLimit
        {
            get
            {
                return _builder.Formats.SupportPaging;
            }
        }

        public string RowNumberAlias
        {
            get { return _builder.Formats.RowNumberAlias; }
        }
        #endregion
    }

    public class ResultTableNode
    {
        public Table Table { get; private set; }

        internal List<ResultTableNodeLink> Links { get; set; } = new List<ResultTableNodeLink>();

        internal List<TableLink> LinksToParents { get; set; } = new List<TableLink>();

        internal List<ResultTableNode> ChildNodes { get; } = new List<ResultTableNode>();

        internal ResultTableNode(Table table)
        {
            Table = table;
        }

        internal bool IsProcessed { get; set; }
    }

    internal class ResultTableNodeLink
    {
        public ResultTableNode Node1 { get; private set; }

        public ResultTableNode Node2 { get; private set; }

        public TableLink TableLink { get; private set; }

        internal ResultTableNodeLink(ResultTableNode node1, ResultTableNode node2, TableLink link)
        {
            Node1 = node1;
            Node2 = node2;

            if (link != null)
            {
                // Holds a new TableLink filled by CopyFrom rather than the passed object itself; a
                // null link leaves TableLink null.
                TableLink = new TableLink();
                TableLink.CopyFrom(link);
            }
        }
    }
}
