/*
 * Turns a DbQuery into SQL text by filling the clauses of a SqlStatement. Build copies paging
 * values into Portion and then builds either plain or parameterized SQL. BuildSQLEx resets state,
 * builds a tree of ResultTableNode objects from the used tables by path finding, writes WHERE and
 * HAVING from the condition tree, adds per-table extra conditions, then produces FROM, ORDER BY,
 * SELECT and GROUP BY. The builder shares three pieces of state across these steps: _usedTables,
 * _needGroupBy (set while columns and HAVING conditions are processed, read when GROUP BY is
 * built) and _hasSQL1Joins (cleared and set while FROM is generated, read right after to prepend
 * link conditions to WHERE). That is why the clause order inside BuildSQLEx matters.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

using EasyData;

namespace Korzh.EasyQuery.Db
{
    public class SqlQueryBuilder : DbQueryBuilder
    {
        /// <summary>
        /// Refilled from Query.GetUsedTables at the start of every BuildSQLEx; BuildJoins may
        /// insert the model's primary table at index 0. Its count also decides whether a condition
        /// flagged IsInJoin goes to a join's ON clause (more than one table) or to WHERE (one
        /// table).
        /// </summary>
        TableList _usedTables;
        /// <summary>
        /// Cleared by BuildFromClause and set by GenerateTableJoins whenever it writes
        /// comma-separated tables. BuildSQLEx reads it right after FROM is built, to move the link
        /// conditions into WHERE.
        /// </summary>
        bool _hasSQL1Joins;

        /// <summary>
        /// Cleared by ResetSqlBuilder and set to true by any enabled aggregate column or any HAVING
        /// condition that gets processed; while it is false, BuildGroupClause returns an empty
        /// string.
        /// </summary>
        internal bool _needGroupBy = false;

        /// <summary>
        /// Build copies Options.Offset and Options.Limit here and BuildOrderClause reads them for
        /// the limit template. Calling BuildSQL or BuildParamSQL directly skips the copy, so the
        /// values from the previous Build stay in effect.
        /// </summary>
        public ResultSetPortion Portion { get; } = new ResultSetPortion();

        /// <summary>
        /// The model must contain at least one table before the statement object is created. The
        /// statement comes from the virtual CreateSqlStatement, which runs before the body of any
        /// derived constructor.
        /// </summary>
        public SqlQueryBuilder(DbQuery query)
            : base(query)
        {
            var model = query.Model as DbModel;
            CheckModel(model);
            this.Result = CreateSqlStatement();
        }

        /// <summary>
        /// Override point for derived builders that need their own SqlStatement type; the object
        /// returned becomes Result.
        /// </summary>
        protected virtual SqlStatement CreateSqlStatement()
        {
            return new SqlStatement(this);
        }

        private void CheckModel(DbModel model)
        {
            // A model without tables cannot produce a FROM clause, so construction fails here
            // instead of later during Build.
            if (model.Tables.Count == 0)
            {
                throw new NotEnoughModelInfo("Can't build SQL query over this model. \nEither this model is empty or was loaded from some context class. \nConsider using LoadFromDbContext method to load your model instead of LoadFromEntityType or LoadFromEntityContext");
            }
        }

        /// <summary>
        /// The getter casts base.Result to SqlStatement, so anything assigned to base.Result that
        /// is not a SqlStatement makes this getter throw InvalidCastException.
        /// </summary>
        public SqlStatement Result
        {
            get { return (SqlStatement)base.Result; }
            set { base.Result = value; }
        }
               
        public override bool Build()
        {
            Portion.Offset = Options.Offset;
            Portion.Limit  = Options.Limit;

            // With UseParams, values go out as parameters (see BuildParamSQL); otherwise literals
            // are written inline.
            return Options.UseParams ? BuildParamSQL() : BuildSQL();
        }

        public bool BuildSQL()
        {
            // Empty strings add neither extra select columns nor an extra WHERE text in
            // BuildSQLEx.
            return BuildSQLEx("", "");
        }

        /// <summary>
        /// Reports false when there is no root condition or no table is used. Otherwise it reports
        /// true if there is any column, any sort-only column or any enabled top-level condition;
        /// nested conditions are reached only through their top-level group's IsEnabled.
        /// </summary>
        public bool CanBuild { get {
                if (Query.Root == null || Query.GetUsedTables().Count == 0) return false;
                if (Query.Columns.Count > 0) return true;
                if (Query.JustSortedColumns.Count > 0) return true;
                for (int i = 0; i < Query.Root.Conditions.Count; i++)
                {
                    if (Query.Root.Conditions[i].IsEnabled) return true;
                }
                return false;
            }
        }

        public bool BuildParamSQL()
        {
            bool result = false;
            // _isParamMode is read by CalcSQLExpr (through Extras.IsParamMode) and by
            // ProcessScalarValue. The finally block sets it back to false even when building
            // throws, so a later BuildSQL call produces literals again.
            _isParamMode = true;
            try
            {
                result = BuildSQL();
            }
            finally
            {
                _isParamMode = false;
            }
            return result;
        }

        /// <summary>
        /// NOTE: There are possible errors if Query model is different from 
        /// DbQuery that was used in constructor
        /// </summary>
        /// <returns></returns>
        public bool BuildSQLEx(string extraColumns, string extraConditions)
        {
            // Entity SQL is rejected before any state is touched.
            if (Formats.SqlSyntax == SqlSyntax.Entity)
                throw new Query.Error("SqlQueryBuilder can't be used to build Entity SQL. Use EntitySqlQueryBuilder instead");
            
            Query.Validate();

            // Must come before any condition is processed, because it clears the GROUP BY flag
            // and, for a root query, the generated parameters.
            ResetSqlBuilder();

            _usedTables = Query.GetUsedTables();

            // Clearing RootNode and all clauses means nothing from a previous build leaks into
            // this one.
            Result.RootNode = null;
            Result.ClearAll();
            // Stored on the query so that BuildSelectClause can append it after the visible
            // columns.
            Query.ExtraColumns = extraColumns;
            // Joins are built first: condition processing reads Result.RootNode for the
            // {mainTable} tag, and the ON/WHERE choice depends on _usedTables.
            BuildJoins();
            ProcessColumns();
            // Both passes walk the same tree. Each pass skips the conditions that belong to the
            // other pass, and only the HAVING pass sets _needGroupBy for HAVING conditions.
            ProcessConditionGroup(Query.Root, false, "  ");  // process WHERE
            ProcessConditionGroup(Query.Root, true, "  ");  // process HAVING

            // The query's extra condition group is joined to what is already in WHERE with AND;
            // the trimmed check avoids a leading AND when WHERE is still only whitespace.
            if (!Query.ExtraConditions.IsEmpty)
            {
                if (!String.IsNullOrEmpty(Result.WhereClause.Trim()))
                    Result.AddToWhereClause(" AND ");
                ProcessConditionGroup(Query.ExtraConditions, false, "  ");  // process WHERE
            }
            // OLD: added as a text
            if (!String.IsNullOrEmpty(extraConditions))
            {
                // Raw text is added as it stands, after an AND when WHERE already has content.
                if (!String.IsNullOrEmpty(Result.WhereClause.Trim()))
                    Result.AddToWhereClause(" AND ");
                Result.AddToWhereClause(extraConditions);
            }
            // Walks the node tree, parent before children, and appends every table's
            // ExtraCondition. RootNode is non-null here because BuildJoins either sets it or
            // throws.
            AddTablesExtraConditions(Result.RootNode);         

            // FROM must be built before the _hasSQL1Joins check below, because BuildFromClause
            // resets that flag and GenerateTableJoins sets it.
            Result.FromClause = BuildFromClause();

            // ORDER BY is built before SELECT. Under legacy paging, BuildSelectClause calls
            // BuildOrderClause again for the row-number expression.
            Result.OrderClause = BuildOrderClause();
            Result.SelectClause = BuildSelectClause();
            // GROUP BY comes last so that every place that can set _needGroupBy has already run.
            Result.GroupClause = BuildGroupClause();

            // With comma-separated tables, FROM carries no ON clauses, so the link conditions are
            // placed in front of the existing WHERE text and joined to it with AND.
            if (_hasSQL1Joins)
            {
                string sql1Joins = this.AddSQL1Joins();  // Adds joins for old SQL-89 SQL dialect ("Product P, Category C")   
                if (!string.IsNullOrEmpty(Result.WhereClause))
                    Result.WhereClause = sql1Joins + " AND " + Result.WhereClause;
                else
                    Result.WhereClause = sql1Joins;
            }
            // Keeps a snapshot of the assembled statement text as built here.
            Result.BuiltSQL = Result.SQL;

            // BuildJoins throws rather than leaving RootNode null, so a build that returns
            // normally reports true.
            return Result.RootNode != null;
        }

        /// <summary>
        /// Recursion visits a node before its children, so extra conditions appear in tree order.
        /// Each one after existing WHERE text is preceded by an end-of-line and AND.
        /// </summary>
        void AddTablesExtraConditions(ResultTableNode resultNode)
        {
            var table = resultNode.Table;
            if (!String.IsNullOrEmpty(table.ExtraCondition))
            {

                if (!String.IsNullOrEmpty(Result.WhereClause))
                    Result.AddToWhereClause(Formats.GetEolSymbol() + " AND ");
                AddExtraConditionToWhere(Formats, table.ExtraCondition);
            }
            foreach (var child in resultNode.ChildNodes)
            {
                AddTablesExtraConditions(child);
            }
        }

        /// <summary>
        /// Scans the condition for "name." prefixes and rewrites every one that matches a model
        /// table into that table's SQL expression. The tokenizer yields text, "." and delimiter
        /// tokens. Text builds up a name; a "." ends it and triggers a lookup, first by alias and
        /// then by table name. A delimiter discards the partial name. Example: with a table aliased
        /// P, "P.Price &gt; 0" records the pair "P." → GetSqlExpr(formats) + "." and the pair is
        /// then applied with string Replace.
        /// </summary>
        void AddExtraConditionToWhere(SqlFormats formats, string cond)
        {
            StringBuilder tableName = new StringBuilder(30);
            Dictionary<string, string> replaceDic = new Dictionary<string, string>();
            Table curTable = null;
            var tknzr = new StringTokenizer(cond);
            string token = tknzr.FirstToken();
            while (token != null)
            {
                if (token == ".")
                {
                    // 1. Look for table by alias
                    curTable = Model.Tables.FindByAlias(tableName.ToString());
                    // Only when no alias matches is the name tried as a table name, so an alias
                    // wins over a table whose name is the same.
                    if (curTable == null)
                    {
                        // 2. Look for table by name
                        curTable = Model.Tables.FindByName(tableName.ToString());
                    }
                    if (curTable != null)
                    {
                        // 3. Add replace pair to dictionary
                        string alias = tableName.ToString() + ".";
                        // A name repeated in the condition is recorded once; the single Replace
                        // later rewrites all of its occurrences.
                        if (!replaceDic.ContainsKey(alias))
                        {
                            replaceDic.Add(alias, curTable.GetSqlExpr(formats) + ".");
                        }
                        // Clearing after a match lets the next name start fresh, for example the
                        // column after the dot.
                        tableName.Length = 0;
                    }
                    else
                    {
                        // Table was not found
                        tableName.Append(".");
                    }
                }
                else if (tknzr.LastBreak == StringTokenizer.TokenType.Delim)
                {
                    // Delimeter found, clear string builder
                    tableName.Length = 0;
                }
                else
                {
                    // Text is found, append to string builder
                    tableName.Append(token);
                }
                token = tknzr.NextToken();
            }
            // 4. Replace all aliases to real names (OLD TECHNIQUE)
            if (replaceDic.Count > 0)
            {
                // The replacement is a plain substring replace over the whole condition text,
                // applied once per recorded prefix.
                foreach (string alias in replaceDic.Keys)
                {
                    cond = cond.Replace(alias, replaceDic[alias]); ;
                }
            }
            // 5. Add extra condition to result list
            Result.AddToWhereClause(cond);
            // End
        }

        protected void ResetSqlBuilder()
        {
            // Only a root query (no Parent) clears the generated parameters; a nested query keeps
            // the parameters generated so far.
            if (Query.Parent == null)  // If this is the root query then reset SqlBuilder
                ResetGeneratedParams();
            _needGroupBy = false;
        }

        /// <summary>
        /// Produces the join tree: after this step Result.RootNode is the first node of the
        /// collected and possibly sorted list.
        /// </summary>
        private void BuildJoins()
        {
            // OLD: Add primary table of the model, if exist. Needed for building select from queries with RAW Froms
            if (!String.IsNullOrEmpty(Model.PrimaryTableName))
            {
                // The primary table is looked up by name first and then by alias; if neither
                // matches, the build fails.
                Table primaryTable = Model.Tables.FindByName(Model.PrimaryTableName);
                if (primaryTable == null)  // Look for table by Alias
                {
                    primaryTable = Model.Tables.FindByAlias(Model.PrimaryTableName);
                    if (primaryTable == null)
                        throw new QueryBuilderError("Can't find main table: " + Model.PrimaryTableName);
                }
                // Inserting at index 0 makes this table the start of every path in LinkResultNode.
                _usedTables.Insert(0, primaryTable);
            }
            // End

            if (_usedTables.Count == 0)
                throw new Query.Error(Query.Texts.Get("MsgNotInfoToBuild"));

            // The nodes returned are linked to each other through their Links and ChildNodes, so
            // the list is both the node set and the entry point to the tree.
            List<ResultTableNode> resultNodes = CollectResultNodes();  // Its result is a tree of nodes with links!

            // The first element after any sorting in ProcessResultNodes becomes the FROM root.
            Result.RootNode = resultNodes[0];
        }

        /// <summary>
        /// Creates one node per used table, then links every node after the first to the first one
        /// by a path of model links. The loop bound is read again on each pass, so nodes that
        /// AddNodeLink appends for intermediate or junction tables are processed too. Parameters
        /// used inside virtual table expressions are collected on the way. With a single table
        /// there is no linking and no sorting.
        /// </summary>
        private List<ResultTableNode> CollectResultNodes()
        {
            List<ResultTableNode> result = new List<ResultTableNode>();
            foreach (Table table in this._usedTables)
            {
                result.Add(new ResultTableNode(table));
            }
            if (result.Count > 1)
            {
                for (int i = 1; i < result.Count; i++)
                {
                    var resultNode = result[i];
                    LinkResultNode(result, resultNode);
                    VirtualTable exprTable = resultNode.Table as VirtualTable;
                    if (exprTable != null)
                    {
                        QueryParams.ExtractFromExpr(exprTable.Expr);
                    }
                }
                // Sorting and tree building happen only when there is more than one node; a single
                // node is its own root with no children.
                ProcessResultNodes(result);
            }
            return result;
        }

        /// <summary>
        /// Orders the nodes by the configured JoinsOrder and then builds the child tree depth-first
        /// from the new first node. LinksDirection uses ResultTableNodeComparer, which puts higher
        /// priority first. TablePriority sorts by ascending Priority. Any other value keeps the
        /// collection order. List.Sort is not stable, so nodes with equal keys may change places.
        /// </summary>
        private void ProcessResultNodes(List<ResultTableNode> resultNodes)
        {
            if (Formats.JoinsOrder == JoinsOrder.LinksDirection)
            {
                resultNodes.Sort(new ResultTableNodeComparer());
            }
            else if (Formats.JoinsOrder == JoinsOrder.TablePriority)
            {
                resultNodes.Sort((tbl1, tbl2) => tbl1.Table.Priority - tbl2.Table.Priority);
            }

            List<Table> processedTables = new List<Table>();
            AddResultNodeChildren(resultNodes[0], processedTables);
        }

        /// <summary>
        /// Depth-first walk over the links. The far end of each link becomes a child if it was not
        /// visited yet, and the link it was reached by becomes its first parent link, which later
        /// decides the join type. A table joins processedTables only after its whole subtree is
        /// done, and the root is never added, so obligatory links are looked for only against
        /// finished subtrees.
        /// </summary>
        private void AddResultNodeChildren(ResultTableNode node, List<Table> processedTables)
        {
            node.IsProcessed = true;
            foreach (ResultTableNodeLink link in node.Links)
            {
                // A link is stored on both of its nodes, so the other end is picked by comparing
                // with the current node.
                ResultTableNode childNode = link.Node1 == node ? link.Node2 : link.Node1;
                if (!childNode.IsProcessed)
                {
                    childNode.LinksToParents.Add(link.TableLink);
                    // Must come after the reaching link is added, so that LinksToParents.First()
                    // stays the link that decides the join type.
                    AddObligatoryLinks(childNode, processedTables);
                    node.ChildNodes.Add(childNode);
                    AddResultNodeChildren(childNode, processedTables);
                    processedTables.Add(childNode.Table);
                }
            }
        }

        /// <summary>
        /// Adds every obligatory model link between the node's table and an already processed table
        /// as an extra parent link; GenerateTableJoins joins them all with AND in the ON clause.
        /// </summary>
        private void AddObligatoryLinks(ResultTableNode node, List<Table> processedTables)
        {
            foreach (Table table in processedTables)
            {
                IEnumerable<TableLink> links = Model.Links.FindByTables(table, node.Table);
                if (links.Any())
                {
                    foreach (TableLink obLink in links)
                    {
                        if (obLink.IsObligatory)
                        {
                            node.LinksToParents.Add(obLink);                            
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds a table path from the first node's table to this node's table, restricted to
        /// _usedTables, and turns each step into node links. Example: path [A, B, C] gives the
        /// links A–B and B–C. Steps are handled in order, so the node for table1 was always created
        /// by the previous step or is the first node. A junction link becomes two hops,
        /// table1→junction and junction→table2; a junction link whose JunctionTable is null adds
        /// nothing for that step.
        /// </summary>
        protected virtual void LinkResultNode(List<ResultTableNode> resultNodes, ResultTableNode node)
        {
            if (resultNodes.Count == 0)
                throw new QueryBuilderError("Result table node list is empty");

            var model = Model;
            ResultTableNode resultNode = resultNodes[0];
            TablePathFinder pathFinder = new TablePathFinder(_usedTables);

            Path path = pathFinder.FindPath(resultNode.Table, node.Table);
            if (path != null)
            {
                for (int i = 0; i < path.Count - 1; i++)
                {
                    Table table1 = path[i];
                    Table table2 = path[i + 1];
                    // When the model holds several links for a pair, the first one found is used.
                    TableLink link = model.Links.FindByTables(table1, table2).FirstOrDefault();
                    
                    if (link == null)
                        throw new InvalidOperationException("No link for tables "
                            + path[i].GetTableName() + " and " + path[i + 1].GetTableName() + " ");

                    if (!String.IsNullOrEmpty(link.ConditionExpr))
                    {
                        // Parameters referenced in a link's own condition are registered, so they
                        // count as generated parameters as well.
                        QueryParams.ExtractFromExpr(link.ConditionExpr);
                    }

                    ResultTableNode curNode = resultNodes.FirstOrDefault(nd => nd.Table == table1);
                    if (link.LinkType != TableLinkType.Junction)
                    {
                        AddNodeLink(resultNodes, curNode, table2, link);
                    }
                    else
                    {
                        Table jTable = link.JunctionTable;
                        if (jTable != null)
                        {
                            TableLink bjLink = model.Links.FindByTables(table1, jTable).FirstOrDefault();
                            if (bjLink == null)
                                throw new InvalidOperationException("No link for tables "
                                    + table1.GetTableName() + " and " + jTable.GetTableName() + " ");

                            TableLink jeLink = model.Links.FindByTables(jTable, table2).FirstOrDefault();
                            if (jeLink == null)
                                throw new InvalidOperationException("No link for tables "
                                    + jTable.GetTableName() + " and " + table2.GetTableName() + " ");

                            ResultTableNode jtNode = AddNodeLink(resultNodes, curNode, jTable, bjLink);
                            AddNodeLink(resultNodes, jtNode, table2, jeLink);
                        }
                    }
                }
            }
            else
            {
                // No path: either fail, or add a cross link that exists only for this build. With
                // any other resolution setting, the node stays unlinked and AddResultNodeChildren
                // never reaches it.
                if (Query.NoPathResolution == NoPathResolution.Exception)
                {
                    throw new DataModel.Error(String.Format(
                        Query.Texts.Get("errPathBetweenTables"), resultNode.Table.FullName, node.Table.FullName)
                        );
                }
                else if (Query.NoPathResolution == NoPathResolution.AddCrossJoins)
                {
                    // The silent setters attach the tables to the new link without going through
                    // the model.
                    TableLink newLink = new TableLink();
                    newLink.SetTable1Silently(resultNode.Table);
                    newLink.SetTable2Silently(node.Table);
                    newLink.LinkType = TableLinkType.Cross;
                    ResultTableNodeLink resLink = new ResultTableNodeLink(resultNode, node, newLink);
                    resultNode.Links.Add(resLink);
                    node.Links.Add(resLink);
                }
            }
        }

        /// <summary>
        /// Reuses the node that already exists for table2 or appends a new one to the list, then
        /// records one shared link object on both nodes. Returning node2 lets a junction step
        /// continue from the junction table.
        /// </summary>
        private ResultTableNode AddNodeLink(
            List<ResultTableNode> resultNodes,
            ResultTableNode node1,
            Table table2,
            TableLink link)
        {
            ResultTableNode node2 = resultNodes.FirstOrDefault(nd => nd.Table == table2);
            if (node2 == null)
            {
                node2 = new ResultTableNode(table2);
                resultNodes.Add(node2);
            }
            // The node link holds this build's copy of the model link, so an outer type set
            // here does not change the model.
            ResultTableNodeLink nodeLink = new ResultTableNodeLink(node1, node2, link);
            // Runs before the link is attached, so the node's own new link is not among the links
            // inspected.
            if (Formats.AutoOuterJoins)
                OuterLinkTypeIfNecessary(nodeLink.TableLink, node1, node2);
            node1.Links.Add(nodeLink);
            node2.Links.Add(nodeLink);
            return node2;
        }

        /// <summary>
        /// Converts inner link to outer to preserve all query columns entries
        /// </summary>
        protected virtual void OuterLinkTypeIfNecessary(TableLink link, ResultTableNode node1, ResultTableNode node2)
        {
            // Only Inner links are changed, and the new type is written to the link given.
            if (link.LinkType != TableLinkType.Inner) return;

            // Starts as Inner and only changes when an existing outer link on either node calls
            // for it. Node1's links are checked first, and node2's only if node1 gave nothing.
            // When several links qualify, the last one wins.
            var nodeLinkType = TableLinkType.Inner;
            if (node1.Links != null)
            {
                foreach (var nodeLink in node1.Links)
                {
                    switch (nodeLink.TableLink.LinkType)
                    {
                        case TableLinkType.Left:
                            // Node1 is the second end of an existing LEFT link, so a table already
                            // joined as the optional side carries that kind over to the new link.
                            if (nodeLink.Node2.Table == node1.Table)
                                nodeLinkType = TableLinkType.Left;
                            break;
                        case TableLinkType.Right:
                            if (nodeLink.Node1.Table == node1.Table)
                                nodeLinkType = TableLinkType.Right;
                            break;
                        default:
                            break;
                    }
                }
            }
            // A match on node2's side gives the opposite kind, because the direction is expressed
            // from node1's point of view.
            if (nodeLinkType == TableLinkType.Inner && node2.Links != null)
            {
                foreach (var nodeLink in node2.Links)
                {
                    switch (nodeLink.TableLink.LinkType)
                    {
                        case TableLinkType.Left:
                            if (nodeLink.Node2.Table == node2.Table)
                                nodeLinkType = TableLinkType.Right;
                            break;
                        case TableLinkType.Right:
                            if (nodeLink.Node1.Table == node2.Table)
                                nodeLinkType = TableLinkType.Left;
                            break;
                        default:
                            break;
                    }
                }
            }
            switch (nodeLinkType)
            {
                case TableLinkType.Inner:
                    break;
                case TableLinkType.Full:
                    break;
                default:
                    // The kind found is relative to node1; when the model link's Table1 is not
                    // node1's table, LEFT and RIGHT are swapped. Example: node1 = B gave Left, and
                    // the link runs C→B, so it becomes Right.
                    if (node1.Table != link.Table1)
                    {
                        if (nodeLinkType == TableLinkType.Left) nodeLinkType = TableLinkType.Right;
                        else if (nodeLinkType == TableLinkType.Right) nodeLinkType = TableLinkType.Left;
                    }
                    break;
            };
            link.LinkType = nodeLinkType;
        }

        /// <summary>
        /// Marks that GROUP BY is needed when any enabled column is an aggregate; derived builders
        /// can add their own column handling.
        /// </summary>
        protected virtual void ProcessColumns()
        {
            foreach (var column in this.Query.Columns)
            {
                if (column.IsAggregate && column.IsEnabled) _needGroupBy = true;
            }
        }

        /// <param name="group">group of conditions to generate SQL expression</param>
        protected virtual void ProcessConditionGroup(Condition group, bool processHavingRows, string ident)
        {
            // An empty group writes nothing at all, not even brackets.
            if (group.Conditions.Count == 0) return;

            TableList usedTables = new TableList();
            string linkStr;
            string prefix;

            // This flag turns true once the group's opening bracket has been written. After that,
            // each following condition is preceded by the group's AND or OR.
            bool firstCondition = false;

            var groupLinkOpt = group.Linking;
            // Or and OrNot join with OR; every other linking value joins with AND.
            if (groupLinkOpt == Condition.LinkType.Or || groupLinkOpt == Condition.LinkType.OrNot)
                linkStr = " OR ";
            else
                linkStr = " AND ";

            firstCondition = false;
            foreach (var cond in group.Conditions)
            {
                // The XOR is true when the pass kind differs from the condition kind, so each
                // enabled condition is written in exactly one of the two passes.
                if ((!cond.IsEnabled) || (processHavingRows ^ cond.IsHaving))
                    continue;

                // This line runs only in the HAVING pass, because the WHERE pass skips HAVING
                // conditions above.
                if (cond.IsHaving) _needGroupBy = true;

                // A separator is written to WHERE only for a condition that will actually land in
                // WHERE and that has something enabled.
                if (firstCondition)  // Need to print Adding And/Or/Not
                {
                    if (processHavingRows)
                        Result.AddToHavingClause(linkStr);
                    else if (cond.HasEnabled && (!cond.IsInJoin || _usedTables.Count == 1))
                        Result.AddToWhereClause(linkStr);
                }
                else
                {
                    // And and Or open a plain bracket; any other linking value negates the whole
                    // group with NOT.
                    if (group.Linking == Condition.LinkType.And || group.Linking == Condition.LinkType.Or)
                        prefix = "";
                    else
                        prefix = "NOT ";
                    
                    if (processHavingRows)
                    {
                        Result.AddToHavingClause(prefix + "(");
                        firstCondition = true;
                    }
                    else if (!cond.IsInJoin || _usedTables.Count == 1)
                    {
                        Result.AddToWhereClause(prefix + "(");
                        firstCondition = true;
                    }
                }

                // A nested group writes its own brackets and is indented two more spaces.
                if (cond.IsGroup)
                    ProcessConditionGroup(cond, processHavingRows, ident + "  ");
                else
                {
                    usedTables.Clear();
                    // Collects the tables this condition touches; the first of them picks the join
                    // that receives an ON-bound condition.
                    SqlQueryBuilderExtensions.CollectUsedTables(cond, usedTables);
                    // The operator's template holds placeholders such as {expr1}, with expressions
                    // numbered from 1, and each one is replaced below.
                    StringBuilder sqlBuilder = new StringBuilder(cond.Operator.Expr);

                    for (int i = 0; i < cond.Expressions.Count; i++)
                    {
                        // EscapeDef is cleared for each expression, and whatever was set while
                        // this expression was computed is appended after the template.
                        EscapeDef = "";
                        var expr = cond.Expressions[i];
                        var sqlExpr = CalcSQLExpr(cond, i, out IList<string> valueList);

                        string exprTable = "", exprTablePrime = "", exprField = "";
                        // Only a database attribute supplies table and field names; for any other
                        // expression those placeholders are replaced with empty strings.
                        if (expr.Attribute is DbEntityAttr dbAttr)
                        {
                            if (dbAttr.Tables.Count > 0)
                            {
                                exprTable = dbAttr.Tables[0].GetSqlName(Formats);
                                exprTablePrime = dbAttr.Tables[0].GetPrimalExpr(Formats);
                            }
                            exprField = dbAttr.GetSqlName(Formats, false);

                        }

                        // Example: for i = 0 the tags are "{expr1}", "{expr1[0]}", "{expr1[1]}"…,
                        // "{expr1.table}", "{expr1.tableExpr}" and "{expr1.field}".
                        string exTag = (i + 1).ToString();
                        sqlBuilder.Replace("{expr" + exTag + "}", sqlExpr);
                        if (expr.Kind == DataKind.List)
                        {
                            // List items come from CalcSQLExpr, one per value, so templates can
                            // address single items by index.
                            for (int k = 0; k < valueList.Count; k++)
                            {
                                sqlBuilder.Replace(
                                    "{expr" + exTag + "[" + k + "]}",
                                    valueList[k]);
                            }
                        }
                        sqlBuilder.Replace("{expr" + exTag + ".table}", exprTable);
                        sqlBuilder.Replace("{expr" + exTag +  ".tableExpr}", exprTablePrime);
                        sqlBuilder.Replace("{expr" + exTag + ".field}", exprField);

                        // NEW: handle 'expr' here. In future will handle any custom tags (e.g. user,...)
                        sqlBuilder.Replace("{mainTable}", Result.RootNode.Table.GetSqlExpr(Formats));

                        // NOTE: Add escape definition string. It should be clear in next DSL generation
                        sqlBuilder.Append(EscapeDef);


                    }
                    // Macros see these options, plus Parameterized when the condition is
                    // parameterized.
                    var proccessOpts =  ScalarExprOptions.NoQuote | ScalarExprOptions.LeaveStar;
                    if (cond.IsParameterized) proccessOpts |= ScalarExprOptions.Parameterized;

                    // Functions are processed before macros, and both run after all placeholders
                    // are filled.
                    ProcessFunctions(sqlBuilder);

                    ProcessMacros(cond, sqlBuilder, cond.DefaultOperand.DataType, proccessOpts | ScalarExprOptions.ProcessMacro);

                    ConditionSqlGeneratedEventArgs e = new ConditionSqlGeneratedEventArgs(cond, sqlBuilder.ToString());
                    // When a handler reports a change, the event's SQL replaces the generated text
                    // completely.
                    if (OnConditionSqlGenerated(e))  // if structure was modifed in this event
                    {
                        sqlBuilder.Length = 0;
                        sqlBuilder.Append(e.SQL);
                    }

                    if (processHavingRows)
                        Result.AddHavingCondition(ident + sqlBuilder.ToString());
                    else
                    {
                        // With several tables, a join-bound condition goes into the ON clause of
                        // the join for the first table it uses; with one table it falls back to
                        // WHERE.
                        if (cond.IsInJoin && _usedTables.Count > 1)
                            Result.AddToAppropriateJoin(usedTables.First(), sqlBuilder.ToString());  // NOTE: For now put both where and on clauses into ON clause only
                        else
                            Result.AddCondition(ident + sqlBuilder.ToString());
                    }
                }
            }
            // Only a bracket that was actually opened gets closed, which keeps the output balanced
            // when every condition was skipped or sent to ON.
            if (firstCondition)
            {
                if (processHavingRows)
                    Result.AddToHavingClause(" )");
                else
                    Result.AddToWhereClause(" )");
            }
        }

        /// <summary>
        /// Computes the SQL for one expression of a condition. Expressions after the first that are
        /// not attribute expressions get wildcard symbols from the operator. Constant lists are
        /// split on ',' or ';' and each item is computed with its own parameter number from 1 up;
        /// the items are rejoined with commas and also returned in valueList. A list with no items
        /// becomes "NULL". Example: "5;7" yields two items numbered 1 and 2. Non-constant
        /// expressions render themselves through Extras. valueList stays null except for constant
        /// lists.
        /// </summary>
        private string CalcSQLExpr(Condition cond, int expIndex, out IList<string> valueList)
        {

            ScalarExprOptions exprOptions = ScalarExprOptions.NoQuote;
            if (cond.Operator.CaseInsensitive) exprOptions |= ScalarExprOptions.LowerCase;
            if (cond.IsParameterized) exprOptions |= ScalarExprOptions.Parameterized;

            string val;
            var expr = cond.Expressions[expIndex];

            val = expr.Value;
            if (expIndex > 0 && !(expr is EntityAttrExpr))
                val = AddWildSymbols(cond.Operator, val);

            valueList = null;

            if (expr is ConstExpr)
            {
                if (expr.Kind == DataKind.List)
                {
                    valueList = new List<string>();

                    string delimString = ",;";
                    var tknzr = new StringTokenizer(new StringBuilder(val), delimString);
                    var listExpr = new StringBuilder(val.Length);

                    int paramNumberStart = 1;
                    string token = tknzr.FirstToken();
                    while (token != null)
                    {
                        // Delimiter tokens come back from the tokenizer as well and are skipped,
                        // so ";;" yields no empty item.
                        if (delimString.IndexOf(token) < 0)
                        {
                            if (listExpr.Length > 0) listExpr.Append(",");

                            var calcExpr = CalcScalarExpr(cond, token, expr.DataType, exprOptions, paramNumberStart);
                            valueList.Add(calcExpr);
                            listExpr.Append(calcExpr);
                            paramNumberStart++;
                        }
                        token = tknzr.NextToken();
                    }
                    val = listExpr.ToString();
                    if (String.IsNullOrEmpty(val)) val = "NULL";
                }
                else if (expr.Kind == DataKind.Scalar)
                {
                    val = CalcScalarExpr(cond, val, expr.DataType, exprOptions);
                }
            }
            else
            {
                Extras.IsParamMode = this._isParamMode;
                Extras.Query =  Query;
                Extras.QueryParams = QueryParams;
                val = expr.GetSqlExpr(Formats, Extras);

                // Case-insensitive operators wrap string-typed non-constant expressions in the
                // format's lower-case function; constants get this through the LowerCase option
                // instead.
                if (cond.Operator.CaseInsensitive && DataTypeList.StringDataTypes.Contains(expr.DataType))
                    val = Formats.LowerFuncName + "(" + val + ")";
            }
            return val;
        }

        public override string GetParamExpr(string id)
        {
            return Formats.ParameterPrefix + id;
        }

        /// <summary>
        /// String literals that contain non-ASCII characters get the "N" prefix, but only when the
        /// formats ask for it and values are not being sent as parameters.
        /// </summary>
        protected override string ProcessScalarValue(Condition cnd, string value, DataType dataType, ScalarExprOptions exprOptions, int number = 0)
        {
            var result = base.ProcessScalarValue(cnd, value, dataType, exprOptions, number);
            if (dataType == DataType.String)
            {
                if (!_isParamMode && Formats.PrefixUnicodeConsts && Utils.ContainsNonAscii(value))
                    result = "N" + result;
            }
            return result;
        }

        public event ConditionSqlGeneratedEventHandler CondSqlGen;

        /// <summary>
        /// Raises CondSqlGen with this builder as sender; without subscribers it does nothing.
        /// </summary>
        protected virtual void OnCondSqlGen(ConditionSqlGeneratedEventArgs e)
        {
            if (CondSqlGen != null)
            {
                CondSqlGen(this, e);
            }
        }

        /// <summary>
        /// Lists the SQL expression of every attribute marked UseInResult on every used entity
        /// marked UseInResult, joined by ", ", and then removes the trailing separator.
        /// BuildSelectClause uses it under legacy paging when no column is visible.
        /// </summary>
        protected virtual string GetDefaultSelectStatement()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Entity entity in Query.GetUsedEntities())
            {
                if (!entity.UseInResult) continue;
                foreach (DbEntityAttr attr in entity.Attributes)
                {
                    if (attr.UseInResult)
                    {
                        sb.Append(attr.GetSqlExpr(Formats) + ", ");
                    }
                }
            }
            sb.Remove(sb.Length - 2, 2);
            return sb.ToString();
        }

        /// <summary>
        /// Recursively renders a node's table followed by its child joins. In ANSI syntax, the ON
        /// clause comes right after the table, or, with LazyJoins, after the node's own child
        /// joins. With BracketJoins, each joined table closes a ")" and adds "(" to a collector.
        /// The root, or any lazy node, gets a fresh collector whose brackets are inserted at the
        /// front of its text. Example, root A with children B and C: "((A" + " LEFT OUTER JOIN B ON
        /// …)" + " INNER JOIN C ON …)". Other syntaxes list tables separated by commas and have no
        /// ON.
        /// </summary>
        protected virtual string GenerateTableJoins(ResultTableNode node, List<TableLink> linksToParents, StringBuilder leftBrackets)
        {
            string eol = Formats.GetEolSymbol();
            bool ansiJoin = Formats.SqlSyntax == SqlSyntax.Ansi92 || Formats.SqlSyntax == SqlSyntax.Entity;

            StringBuilder sb = new StringBuilder(400);

            // Generate table expression for the node table. 
            string tableSql = node.Table.GetFromExpr(Formats);
            // The root is called with null links, so it never gets an ON clause.
            bool hasPrevTables = linksToParents != null && linksToParents.Count > 0;

            // Add table expression to the result
            sb.Append(tableSql);

            // Put parent table link conditions
            if (hasPrevTables && !Extras.LazyJoins && ansiJoin)
            {
                var joinType = linksToParents.First().LinkType;
                // The join type comes from the first parent link; CROSS and CROSS APPLY joins
                // carry no ON condition.
                if (joinType != TableLinkType.Cross && joinType != TableLinkType.CrossApply)
                {
                    sb.Append(" ON ");
                    for (int i = 0; i < linksToParents.Count; i++)
                    {
                        if (i > 0)
                            sb.Append(" AND ");
                        sb.Append(linksToParents[i].GetSqlExpr(Formats));
                    }
                }
                if (Formats.BracketJoins && leftBrackets != null)
                {
                    sb.Append(")");
                    leftBrackets.Append("(");
                }
            }

            // In non-lazy mode children share the caller's collector, so all opening brackets end
            // up at the level that created the collector.
            StringBuilder bl = leftBrackets;
            if (Extras.LazyJoins || !hasPrevTables)
            {
                bl = new StringBuilder(20);
            }

            // Go forward the SQL tree branch. Recursive procedure call here!
            foreach (ResultTableNode childNode in node.ChildNodes)
            {
                if (!ansiJoin)
                {
                    sb.Append(", " + eol);
                    // Comma syntax passes no parent links, so the link conditions must go to
                    // WHERE; setting the flag makes BuildSQLEx put them there.
                    sb.Append("     " + this.GenerateTableJoins(childNode, null, null));
                    _hasSQL1Joins = true;
                }
                else
                {
                    string join;

                    // Every child received at least one parent link in AddResultNodeChildren, so
                    // First() has an element.
                    TableLink childLink = childNode.LinksToParents.First();

                    var joinHashSpace = (childLink.UseHash && Formats.SupportHashJoin) ? " HASH " : " ";


                    switch (childLink.LinkType)
                    {
                        case TableLinkType.Left:
                            // LEFT keeps its direction when the parent is the link's Table1.
                            // Otherwise it flips to RIGHT, or falls back to INNER where RIGHT JOIN
                            // is not supported.
                            if (node.Table.Alias == childLink.Table1.Alias)
                            {
                                join = "LEFT OUTER" + joinHashSpace + "JOIN";
                            }
                            else if (Formats.SupportRightJoin)
                            {
                                join = "RIGHT OUTER" + joinHashSpace + "JOIN";
                            }
                            else
                            {
                                join = "INNER" + joinHashSpace + "JOIN";
                            }
                            break;
                        case TableLinkType.Right:
                            // RIGHT stays RIGHT when the parent is Table1 (or becomes INNER
                            // without RIGHT JOIN support); otherwise it flips to LEFT.
                            if (node.Table.Alias == childLink.Table1.Alias)
                            {
                                if (!Formats.SupportRightJoin)
                                    join = "INNER" + joinHashSpace + "JOIN";
                                else
                                    join = "RIGHT OUTER" + joinHashSpace + "JOIN";
                            }
                            else
                                join = "LEFT OUTER" + joinHashSpace + "JOIN";
                            break;
                        case TableLinkType.Full:
                            join = "FULL" + joinHashSpace + "JOIN";
                            break;
                        case TableLinkType.Cross:
                            join = "CROSS" + joinHashSpace + "JOIN";
                            break;
                        case TableLinkType.CrossApply:
                            join = "CROSS APPLY";
                            break;
                        default:
                            join = "INNER" + joinHashSpace + "JOIN";
                            break;
                    }
                    // The child's text is built first, so in non-lazy mode its ")" and the
                    // collector's "(" are both in place before the parent appends it.
                    string childTables = GenerateTableJoins(childNode, childNode.LinksToParents, bl);
                    sb.Append(eol);
                    sb.Append("     " + join + " ");
                    sb.Append(childTables);
                }

            }

            // Check if we have to put parent link conditions here
            if (hasPrevTables && Extras.LazyJoins && ansiJoin)
            {
                var joinType = linksToParents.First().LinkType;
                if (joinType != TableLinkType.Cross && joinType != TableLinkType.CrossApply)
                {
                    sb.Append(" ON ");
                    for (int i = 0; i < linksToParents.Count; i++)
                    {
                        if (i > 0)
                            sb.Append(" AND ");
                        sb.Append(linksToParents[i].GetSqlExpr(Formats));
                    }
                }
                // and one more bracket
                if (Formats.BracketJoins && leftBrackets != null)
                {
                    leftBrackets.Append("(");
                    sb.Append(")");
                }
            }
            if (Extras.LazyJoins || !hasPrevTables)
            {
                // Brackets collected below this node are opened in front of it, which balances the
                // ")" that each joined table wrote.
                if (Formats.BracketJoins && bl != null)
                    sb.Insert(0, bl.ToString());  // add opened bracket(-s) from below
            }
            return sb.ToString();
        }

        /// <summary>
        /// When grouping is needed, every enabled, visible, non-aggregate column is listed,
        /// followed by the sort-only columns under the same filter. A comma is added only when
        /// there is earlier text and the new expression is not empty.
        /// </summary>
        protected virtual string BuildGroupClause()
        {
            StringBuilder sb = new StringBuilder(200);
            if (this._needGroupBy)
            {
                foreach (Column column in this.Query.Columns)
                {
                    if (!column.IsAggregate && column.IsEnabled && !column.IsHidden)
                    {
                        string exprSql = GetGroupByExpr(column, Formats);
                        if (sb.Length > 0 && !string.IsNullOrEmpty(exprSql))
                            sb.Append(", ");
                        sb.Append(exprSql);
                    }
                }
                foreach (Column column in this.Query.JustSortedColumns)
                {
                    if (!column.IsAggregate && column.IsEnabled && !column.IsHidden)
                    {
                        string exprSql = GetGroupByExpr(column, Formats);
                        if (sb.Length > 0 && !string.IsNullOrEmpty(exprSql))
                            sb.Append(", ");
                        sb.Append(exprSql);
                    }
                }
            }
            return sb.ToString();

        }

        /// <summary>
        /// Builds ORDER BY from the sorted columns, passing each column's 1-based position among
        /// the enabled columns, or 0 when it is not among them. Example: columns [A enabled, B
        /// disabled, C enabled] map to A=1 and C=2. With a limit and native paging, an order is
        /// required and the limit template is appended.
        /// </summary>
        protected virtual string BuildOrderClause()
        {
            StringBuilder sb = new StringBuilder();
            var columnPosMap = new Dictionary<Column, int>();
            int columnPos = 1;
            // Hidden columns still count for positions, because only IsEnabled is checked here.
            foreach (var column in Query.Columns)
            {
                if (column.IsEnabled)
                {
                    columnPosMap[column] = columnPos;
                    columnPos++;
                }
                    
            }
            foreach (Column column in this.Query.SortedColumns)
            {
                if (column.IsEnabled && !column.IsHidden)
                {
                    if (sb.Length > 0) sb.Append(", ");
                    if (!columnPosMap.TryGetValue(column, out columnPos))
                        columnPos = 0;
                    sb.Append(GetOrderByExpr(column, columnPos, Formats));
                }
            }
            // Legacy paging appends no limit here; BuildSelectClause handles it with a row-number
            // column instead.
            bool hasLimit = Portion.Limit > 0 && Formats.SupportPaging && !Formats.LegacyPaging;
            if (sb.Length == 0 && hasLimit) // Add dummy order by to work with paging query
            {
                // When the dialect needs an ORDER BY for paging and none was given, the first
                // column is used at position 1, or the literal 1 when there are no columns.
                if (Formats.NeedOrderByForPaging)
                {
                    if (this.Query.Columns.Count > 0)
                    {
                        var sortCol = this.Query.Columns[0];
                        sb.Append(GetOrderByExpr(sortCol, 1, Formats));
                    }
                    else
                        sb.Append("1");
                }
            }
            if (hasLimit)
            {
                // The template is formatted with Limit as {0} and Offset as {1}, and the result is
                // appended directly after the order expressions.
                sb.Append(String.Format(Formats.LimitClauseTemplate, Portion.Limit, Portion.Offset));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes optional DISTINCT and TOP, then either the visible columns plus
        /// Query.ExtraColumns or a fallback list. The fallback is the attribute list in Entity
        /// syntax, GetDefaultSelectStatement under legacy paging, or "*". Under legacy paging a
        /// row-number column ordered by the ORDER BY text (or a fallback expression) is appended.
        /// </summary>
        protected virtual string BuildSelectClause()
        {
            StringBuilder sb = new StringBuilder();

            // DISTINCT is written only when the query has at least one column.
            if (Extras.SelectDistinct && Query.Columns.Count > 0)
            {
                sb.Append("DISTINCT ");
            }
            if (!String.IsNullOrEmpty(Extras.SelectTop))
            {
                sb.Append("TOP " + Extras.SelectTop + " ");
            }
            if (Query.Columns.Count(c => c.IsEnabled && !c.IsHidden) > 0 || !String.IsNullOrEmpty(Query.ExtraColumns))
            {
                bool firstColumn = true;
                foreach (Column column in Query.Columns.Where(c => c.IsEnabled && !c.IsHidden))
                {
                    if (column.IsEnabled)
                    {
                        if (!firstColumn) sb.Append(", ");
                        sb.Append(GetSelectExpr(column, Formats));
                        firstColumn = false;
                    }
                }
                if (!String.IsNullOrEmpty(Query.ExtraColumns))
                {
                    // A separator is written only when a visible column was already added.
                    if (!firstColumn) sb.Append(", ");
                    sb.Append(Query.ExtraColumns);
                }
            }
            else
            {
                if (Formats.SqlSyntax == SqlSyntax.Entity)  // for entity SQL
                {
                    // Each used table contributes the result attributes whose tables include that
                    // table's alias, turned into temporary columns so that they are rendered like
                    // normal select expressions.
                    List<string> columnExprs = new List<string>();
                    foreach (Table table in Query.GetUsedTables())
                    {
                        string entAlias = table.Alias;
                        foreach (Entity e in Query.Model.EntityRoot.SubEntities)
                        {
                            foreach (DbEntityAttr attr in e.Attributes)
                            {
                                if (attr.UseInResult)  // NOTE: DataEnabled flag is ignored, because complex attrs that have one attached table are not sent there correctly
                                {
                                    if (attr.Tables.FindByAlias(entAlias) != null)
                                    {
                                        var newExpr = Query.CreateEntityAttrExpr(attr);
                                        Column newColumn = Query.CreateColumn(new ColumnDescriptor(newExpr, null));
                                        columnExprs.Add(GetSelectExpr(newColumn, this.Formats));
                                    }
                                }
                            }
                        }
                    }
                    sb.Append(String.Join(",", columnExprs.ToArray()));
                }
                else if (Formats.LegacyPaging)
                {
                    sb.Append(GetDefaultSelectStatement());
                }
                else
                {
                    sb.Append("*");
                }
            }
            if (Formats.LegacyPaging)
            {
                // Under legacy paging BuildOrderClause appends no limit, so the result is only the
                // ordering text.
                string orderExpr = BuildOrderClause();  // NOTE:  This code should be executed after the previous clauses were built where a lot of data are prepared (i.e. attributes used and so on)              
                if (String.IsNullOrEmpty(orderExpr))
                {
                    var visibleColumns = this.Query.Columns.Where(c => c.IsEnabled && !c.IsHidden);
                    if (visibleColumns.Any())
                    {
                        var mainColumn = visibleColumns.First();
                        // A copy of the formats with column aliases turned off renders the
                        // fallback order expression without changing this builder's own Formats.
                        var legacySqlFormat = new SqlFormats();
                        legacySqlFormat.CopyFrom(this.Formats);
                        legacySqlFormat.UseColumnAliases = ColumnAliasesUsage.Never;
                        orderExpr = GetSelectExpr(mainColumn, legacySqlFormat);
                    }
                    else
                    {
                        // Without visible columns, the first result attribute of the first result
                        // entity is used; if there is none, "(SELECT NULL)" keeps OVER(ORDER BY …)
                        // valid.
                        var mainAttr = (DbEntityAttr)this.Query.GetUsedEntities().FirstOrDefault(e => e.UseInResult)?.FindAttribute(a => a.UseInResult);
                        orderExpr = mainAttr?.GetSqlExpr(Formats) ?? "(SELECT NULL)";
                    }
                }
                // DENSE_RANK gives duplicate rows the same number, so DISTINCT can still merge
                // them, whereas ROW_NUMBER would make every row unique.
                string rowNumFunc = Extras.SelectDistinct
                    ? "DENSE_RANK()"  // for SELECT DISTINCT we need a function, which affects ties. Otherwise DISTINCT will not work.
                    : "ROW_NUMBER()";
                sb.Append(", " + rowNumFunc + " OVER(ORDER BY " + orderExpr + ") AS " + Formats.RowNumberAlias);
            }

            string result = sb.ToString();

            return result;
        }

        /// <summary>
        /// Clears the comma-join flag before generating, so the flag reflects only this FROM
        /// clause.
        /// </summary>
        protected virtual string BuildFromClause()
        {
            if (Result.RootNode == null)
                throw new Query.Error(TextResources.Get("errQueryBuilt"));

            _hasSQL1Joins = false;
            return GenerateTableJoins(Result.RootNode, null, null);
        }

        /// <summary>
        /// Collects the link conditions for comma-separated joins. For each child, its parent links
        /// are joined with AND, one per line. Conditions from deeper levels follow after "AND ".
        /// Children at the same level are joined with AND. A node without children returns an empty
        /// string.
        /// </summary>
        private string AddSql1LinkConditions(ResultTableNode resultNode)
        {
            string eol = Formats.GetEolSymbol();
            StringBuilder sb = new StringBuilder(200);
            foreach (ResultTableNode node in resultNode.ChildNodes)
            {
                if (sb.Length > 0)
                    sb.Append(" AND ");

                bool firstLink = true;
                foreach (TableLink link in node.LinksToParents)
                {
                    if (!firstLink) sb.Append(" AND ");
                    sb.Append("    " + link.GetSqlExpr(Formats) + eol);
                    firstLink = false;
                }
                var linkConditions = AddSql1LinkConditions(node);
                if (linkConditions != "")
                {
                    sb.Append("AND " + linkConditions + eol);
                }
            }
            return sb.ToString();
        }

        private string AddSQL1Joins()
        {
            return this.AddSql1LinkConditions(Result.RootNode);
        }

        /// <summary>
        /// Compares nodes for the LinksDirection join order, putting higher Priority first. For
        /// equal priorities it counts the enabled links where the node is Table1 (n) and where it
        /// is Table2 (p), and puts the node with the larger n − p first. Example: x has n=2, p=0
        /// and y has n=0, p=1, so Sign((0−1) − (2−0)) = −1 and x goes before y.
        /// </summary>
        private class ResultTableNodeComparer : IComparer<ResultTableNode>
        {
            public int Compare(ResultTableNode x, ResultTableNode y)
            {
                if (x.Table.Priority == y.Table.Priority)
                {
                    int xp = x.Links.Count(lnk => lnk.TableLink.IsEnabled && lnk.TableLink.Table2 == x.Table);
                    int xn = x.Links.Count(lnk => lnk.TableLink.IsEnabled && lnk.TableLink.Table1 == x.Table);
                    int yp = y.Links.Count(lnk => lnk.TableLink.IsEnabled && lnk.TableLink.Table2 == y.Table);
                    int yn = y.Links.Count(lnk => lnk.TableLink.IsEnabled && lnk.TableLink.Table1 == y.Table);
                    return Math.Sign(yn - yp - (xn - xp));
                }
                return Math.Sign(y.Table.Priority - x.Table.Priority);
            }
        }
    }


}
