/*
 * Assembles the text of a SQL SELECT statement from a built query. Each clause property produces
 * one part of it from the query's columns, the builder's formats and extras, and a tree of
 * ResultEntity nodes, and GetSql joins those parts together. The builder fills the WHERE and
 * HAVING text through the Add methods and sets the root of the entity tree with SetRootEntity
 * before SQL is read. Building the FROM clause walks that tree recursively and, for syntaxes other
 * than Sql1 and MsAccess, sets a flag saying that link conditions must go into WHERE instead, so
 * GetSql reads FromClause before it checks that flag.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Korzh.EasyQuery.Db
{
    //===================================================
    public class EntitySqlStatement : QueryBuilderResult
    {

        /// <summary>
        /// Starts with empty WHERE and HAVING text and an empty result portion, so the clause
        /// properties and GetSql compare against "" rather than null.
        /// </summary>
        public EntitySqlStatement(EntitySqlQueryBuilder builder)
        {
            whereClause = "";
            havingClause = "";
            Portion = new ResultSetPortion();

            this.builder = builder;

            if (builder == null)
                throw new ArgumentException("'builder' parameter can't be null");
        }

        //=====================================================

        EntitySqlQueryBuilder builder;

        /// <summary>
        /// Set while FromClause is generated when entities are listed with commas instead of JOIN
        /// syntax; GetSql then writes the link conditions into WHERE. It is reset at the start of
        /// every FromClause read.
        /// </summary>
        bool wasSQL1Joins;

        /// <summary>
        /// Set by the builder; GroupClause produces text only when this is true.
        /// </summary>
        internal bool needGroupBy;

        public new DbQuery Query => (DbQuery)builder.Query;

        /// <summary>
        /// A Limit above zero turns on paging: a record-count column in SelectClause and the limit
        /// template in OrderClause.
        /// </summary>
        public ResultSetPortion Portion { get; private set; }

        //=========================================
        protected DbQueryFormats Formats => builder.Formats; 

        protected SqlExtras ExtraClauses => builder.Extras;

        //====================================================
        public string SelectClause
        {
            get
            {
                // Prefix order is DISTINCT, then TOP n, then the column list, e.g. "DISTINCT TOP
                // 10 col1, col2".
                StringBuilder sb = new StringBuilder(ExtraClauses.SelectDistinct ? "DISTINCT " : "");

                if (!Utils.IsStrNullOrEmpty(ExtraClauses.SelectTop))
                    sb.Append("TOP " + ExtraClauses.SelectTop + " ");

                // Explicit columns come first, comma separated, followed by the raw ExtraColumns
                // text; when there are neither, the select list is generated instead.
                if (Query.Columns.Count > 0 || !Utils.IsStrNullOrEmpty(Query.ExtraColumns)) {
                   
                    for (int i = 0; i < Query.Columns.Count; i++)
                    {
                        if (i > 0) 
                            sb.Append(", ");

                        var c = (DbColumn)Query.Columns[i];
                        sb.Append(c.GetSelectExpr(Formats));
                    }

                    if (!string.IsNullOrEmpty(Query.ExtraColumns))
                    {
                        if (Query.Columns.Count > 0)
                            sb.Append(", ");
                        sb.Append(Query.ExtraColumns);
                    }
                }
                else {
              // With MsAccess syntax "*" is not used. Every result attribute of a first-level
              // sub-entity whose tables include the alias of a used table becomes a select
              // expression, and the expressions are joined with "," and no space.
              if (Formats.SqlSyntax == SqlSyntax.MsAccess)
                {  // for this kind we must list all necessary fields (other kinds could use * syntax)
                   var HasField = new List<string>();

                            foreach (var t in Query.GetUsedTables())
                            {
                                   var tAlias = t.Alias;

                                   foreach (var en in Query.Model.EntityRoot.SubEntities)
                                        foreach (var attr in en.Attributes)
                                            if (attr.UseInResult)
                                                {
                                                     var entAttr = attr as DbEntityAttr;
                          
                                                     // The attribute is included only when one of its
                                                     // tables has the same alias as the used table being
                                                     // checked.
                                                     if (entAttr.Tables.FindByAlias(tAlias) != null)
                                                {
                                                        var cl = (DbColumn)Query.CreateColumn();
                                                        cl.Expr = (EqExpression)Query.CreateEntityAttrExpr(entAttr);
                                                        HasField.Add(cl.GetSelectExpr(Formats));
                                               }
                                       }
                              }
                          sb.Append(String.Join(",",HasField.ToArray()));
                }
                else
                        sb.Append("*");
                }
                
                // Paging needs all three: format support, a positive Limit and a record-count
                // template, which is emitted as ", <template> as <alias>".
                if (Formats.SupportPaging
                    && Portion.Limit > 0
                    && !string.IsNullOrEmpty(Formats.RecordCountTemplate))
                {
                    sb.Append(", " + Formats.RecordCountTemplate + " as " + Formats.RecordCountAlias);
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Recursively writes one entity and its child entities as FROM text. The link argument is
        /// the link to the parent and is null for the root. With Sql1 or MsAccess syntax children
        /// become JOIN clauses; otherwise they are listed with commas and their link conditions are
        /// later added to WHERE. When BracketJoins is set, every ON clause is closed with ")" and
        /// the matching "(" is collected in a buffer that is placed at the front of the root or
        /// lazy level.
        /// </summary>
        string GenEntityJoins(ResultEntity entity, DbEntityLink link, StringBuilder leftBrackets)
        {
            string eol = Formats.GetEolSymbol();

            var sql1Syntax = Formats.SqlSyntax == SqlSyntax.Sql1 || Formats.SqlSyntax == SqlSyntax.MsAccess;

            string dbName = ((DbModel)Query.Model).EntityContainerName;

            var sb = new StringBuilder(400);

            string name = entity.Entity.Id;

            // The alias is the type name up to its first dot, e.g. TypeName "Customer.Info" gives
            // alias "Customer".
            var shortName = entity.Entity.TypeName.Split('.')[0];

                string fullName = string.Format("{0}{1} AS {2}", dbName, name, shortName);

                sb.Append(fullName);

            // Without lazy joins the ON condition follows the table name directly, before any
            // nested joins. Cross and cross-apply links get no ON.
            if (link != null && !ExtraClauses.LazyJoins && sql1Syntax) {

                    if (link.LnkType != TableLinkType.Cross && link.LnkType != TableLinkType.CrossApply)
                        sb.Append(" ON " + link.GetSqlExpr(Formats));

                    if (Formats.BracketJoins && leftBrackets != null) {
                        sb.Append(")");
                        leftBrackets.Append("(");
                    }
            }

            // Children normally push their "(" into the caller's buffer. At the root, or with lazy
            // joins, a fresh buffer is used and its brackets are prepended to this level's text at
            // the end.
            StringBuilder tmpBracketBuf = leftBrackets;

            if (ExtraClauses.LazyJoins || link == null)
                tmpBracketBuf = new StringBuilder(20);

            foreach (ResultEntity ent in entity.ChildEntites)
            {  // recursively add joins
                if (!sql1Syntax)
                {  // no joins, make sql89 comma separated from-clause
                    sb.Append(", " + eol);
                    sb.Append("     " + GenEntityJoins(ent, null, null));
                    wasSQL1Joins = true;
                }
                else {
                    string JoinType = "";

                    // LEFT and RIGHT are swapped when the current entity is the link's Entity2,
                    // because the traversal then goes from the link's second entity to its first.
                    // For example, a Left link whose Entity1 is the parent yields LEFT OUTER JOIN;
                    // if the parent is Entity2 it yields RIGHT OUTER JOIN.
                    switch (ent.Link.LnkType)
                    {
                        case TableLinkType.Left:
                            JoinType = (entity.Entity.Name == ent.Link.Entity1.Name) ? "LEFT OUTER JOIN" : "RIGHT OUTER JOIN";
                            break;
                        case TableLinkType.Right:
                            JoinType = (entity.Entity.Name == ent.Link.Entity1.Name) ? "RIGHT OUTER JOIN" : "LEFT OUTER JOIN";
                            break;
                        case TableLinkType.Full:
                            JoinType = "FULL JOIN";
                            break;
                        case TableLinkType.Cross:
                            JoinType = "CROSS JOIN";
                            break;
                        case TableLinkType.CrossApply:
                            JoinType = "CROSS APPLY";
                            break;
                        case TableLinkType.Inner:
                        default:
                            JoinType = "INNER JOIN";
                            break;
                    }

                    // The child's own text, including its nested joins and, when not lazy, its ON
                    // clause, comes back as one string.
                    string s = GenEntityJoins(ent, ent.Link, tmpBracketBuf);

                    sb.Append(eol);
                    sb.Append("     " + JoinType + " " + s);
                }
            }

            // With lazy joins the ON condition and the closing bracket come after all nested joins
            // of this entity.
            if (link != null && ExtraClauses.LazyJoins && sql1Syntax) { // adding Joins Last in the chain
                if (link.LnkType != TableLinkType.Cross && link.LnkType != TableLinkType.CrossApply)
                    sb.Append(" ON " + link.GetSqlExpr(Formats));
                if (Formats.BracketJoins && leftBrackets != null)
                {
                    leftBrackets.Append("(");
                    sb.Append(")");
                }
            }

            // Trace for a root with two inner-joined children, non-lazy, with BracketJoins: each
            // child adds "(" to the root's buffer and ends with ")", so inserting "((" yields
            // "((Root AS R INNER JOIN C1 ON ...) INNER JOIN C2 ON ...)".
            if (ExtraClauses.LazyJoins || link == null)
                if (Formats.BracketJoins && tmpBracketBuf != null)
                    sb.Insert(0, tmpBracketBuf.ToString());

            return sb.ToString();
        }

        public string FromClause
            {
            get
            {
                if (RootEntity == null)
                    throw new Query.Error(TextResources.Get("errQueryBuilt"));

                // The flag is reset here so that only the current generation decides whether
                // GetSql adds link conditions to WHERE.
                wasSQL1Joins = false;
                return GenEntityJoins(RootEntity, null, null);
            }
        }

        string Replicate(string s, int num)
        {
            string sr = "";
            for (int i = 0; i < num; i++)
                sr = sr + s;
            return sr;
        }

        //================================================
        string whereClause;

        public string WhereClause => whereClause;

        //===============================================
        protected bool NeedGroupBy { get { return needGroupBy; } }

        //===============================================
        public string GroupClause
        {
            get
            {
                StringBuilder sgroup = new StringBuilder(200);

                // Only non-aggregate columns are grouped. A separator is added only when text
                // already exists and the next expression is non-empty, so empty expressions add no
                // stray commas.
                if (NeedGroupBy)
                {
                    foreach (DbColumn col in Query.Columns)
                        if (!col.IsAggregate)
                        {
                            string colExpStr = col.GetGroupByExpr(Formats);
                            if ((sgroup.Length > 0) && (!string.IsNullOrEmpty(colExpStr)))
                                sgroup.Append(", ");
                            sgroup.Append(colExpStr);
                        }
                }

                return sgroup.ToString();
            }
        }

        //===============================================
        string havingClause;

        public string HavingClause => havingClause;

        //=========================================================
        public string OrderClause
        {
            get
            {
                var corder = new StringBuilder();

                foreach (DbColumn col in Query.SortedColumns)
                {
                    if (corder.Length > 0) corder.Append(", ");
                    corder.Append(col.GetOrderByExpr(Formats));
                }

                // Paging needs an ORDER BY, so "1" (the first select column) is used when no
                // sorted columns exist.
                if (Formats.SupportPaging && Portion.Limit > 0)
                {
                    if (corder.Length == 0)
                        corder.Append("1"); //If order-by is not specified set it by the record number 

                    // The template is formatted with {0} as Limit and {1} as Offset; e.g. Limit
                    // 20, Offset 40 fills those two values. It is appended directly after the sort
                    // list.
                    corder.Append(string.Format(Formats.LimitClauseTemplate, Portion.Limit, Portion.Offset));
                }

                return corder.ToString();
            }
        }
    
        //====================================================
        ResultEntity rootEntity;

        public ResultEntity RootEntity => rootEntity;

        /// <summary>
        /// The root node has no link, which is how GenEntityJoins recognizes the root level.
        /// </summary>
        internal void SetRootEntity(Entity entity)
        {
            if (entity != null)
                rootEntity = new ResultEntity(entity, null);
            else
                rootEntity = null;
        }

        //=================================================
        public void AddToWhereClause(string s)
        {
            whereClause += s;
        }

        //===========================================================
        public void AddToHavingClause(string s)
        {
            havingClause += s;
        }

        //============================================================
        public void AddCondition(string s)
        {
            string eol = Formats.GetEolSymbol();
            // Each added WHERE condition starts on a new line, using the format's end-of-line
            // symbol.
            whereClause = whereClause + eol + AdjustCondition(s);
        }
        //=================================================================
        public void AddHavingCondition(string s)
        {

            // HAVING conditions are separated by a single space instead of a line break.
            havingClause = havingClause + " " + AdjustCondition(s);
        }
        //==============================================================
        string AdjustCondition(string s)
        {
            // Returns the condition unchanged; both WHERE and HAVING additions and link conditions
            // pass through here.
            return s;
        }

        //================================================================
        public void ClearAll()
        {
            ClearWhereClause();
            ClearHavingClause();
        }

        //=================================================
        public void ClearWhereClause()
        {
            whereClause = "";
        }
        //=======================================================
        public void ClearHavingClause()
        {
            havingClause = "";
        }

        //==================================================
        public virtual string GetSql(string selectExpr, string orderExpr)
        {
            string eol = Formats.GetEolSymbol();

            StringBuilder sb = new StringBuilder("SELECT " + selectExpr + " " + eol);

            // FromClause must be read before the check below because reading it sets wasSQL1Joins.
            sb.Append("FROM " + FromClause + eol);            

            // WHERE is written when there is filter text or link conditions; with both, the link
            // conditions come first and are joined to the filter with AND.
            if (wasSQL1Joins || WhereClause != "")
            {
                sb.Append("WHERE" + eol);
                if (wasSQL1Joins)
                {
                    sb.Append(AddSQL1Joins());
                    if (WhereClause != "")
                        sb.Append(" AND" + eol);
                }

                sb.Append(WhereClause + eol);
            }

            if (GroupClause != "")
                sb.Append("GROUP BY " + GroupClause + eol);

            if (HavingClause != "")
                sb.Append("HAVING " + HavingClause + eol);

            if (orderExpr != "")
                sb.Append("ORDER BY  " + orderExpr + eol);
            
            if (!Utils.IsStrNullOrEmpty(ExtraClauses.LimitClause))
                sb.Append("LIMIT " + ExtraClauses.LimitClause + eol);

            return sb.ToString();
        }

        /// <summary>
        /// Builds the whole statement from the current state each time it is read; nothing is
        /// cached.
        /// </summary>
        public virtual string SQL { get { return GetSql(SelectClause, OrderClause); } }

        //==================================================

        public string EntitySql { get { return GetSql(SelectClause, OrderClause); } }

        //================================================
        public override string ToString()
        {
            return SQL;
        }

        //=============================================
        string AddEntityLinkConditions(ResultEntity entity)
        {
            string eol = Formats.GetEolSymbol();
            StringBuilder sb = new StringBuilder(200);

            // Depth-first: each child's link condition is written, followed by its descendants'
            // conditions prefixed with AND, and siblings are separated by AND.
            foreach (ResultEntity ent in entity.ChildEntites)
            {
                if (sb.Length > 0) sb.Append(" AND ");
                sb.Append("    " + AdjustCondition(ent.Link.GetSqlExpr(Formats)) + eol);
                string s = AddEntityLinkConditions(ent);

                if (s != "")
                    sb.Append("AND " + s + eol);
            }
            return sb.ToString();
        }

        //=================================================
        string AddSQL1Joins()
        {
                return AddEntityLinkConditions(RootEntity);
        }

        //===========================================
        internal void AddToAppropriateJoin(Table table, string condExpr)
        {
        }
        //==================================================
        protected override string GetStatement()
        {
            // Supplies the statement text to the base result class, using the same generation as
            // SQL.
            return EntitySql;
        }
    }

}
