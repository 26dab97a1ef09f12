/*
 * Builds an Entity SQL statement from a DbQuery into one EntitySqlStatement that is created with
 * the builder and reused on every build. BuildSQLEx runs its steps in a fixed order: validate the
 * query, reset per-build state, gather the used entities and build the join tree rooted at the
 * first one. It then flags GROUP BY for aggregate columns, emits WHERE and HAVING conditions in
 * two passes over the root group, and appends any extra conditions. Joins are built before
 * conditions because conditions marked as in-join are attached to an existing join. The text for
 * each condition comes from its operator's template, with expression placeholders substituted.
 */
using System.Text;
using System.Collections.Generic;


namespace Korzh.EasyQuery.Db
{
	public class EntitySqlQueryBuilder : DbQueryBuilder
	{
	    /// <summary>
	    /// Filled at the start of each BuildSQLEx and read by the join steps; it is null until the
	    /// first build.
	    /// </summary>
	    private List<Entity> usedEntities;
        /// <summary>
        /// Owned by the builder for its whole life; CreateResult and Result both hand out this same
        /// instance.
        /// </summary>
        private EntitySqlStatement _result;

        public EntitySqlQueryBuilder(DbQuery query)
            : base(query)
	    {
            _result = new EntitySqlStatement(this);
            this.SetEntitySqlFormats();
	    }

        /// <summary>
        /// The date and time formats are .NET custom format strings: the quoted DATETIME is copied
        /// literally and the escaped apostrophes wrap the value, so a value renders as DATETIME
        /// followed by the value in single quotes. Square brackets quote both aliases and
        /// identifiers, and QuoteColumnAlias brackets every column alias, so ORDER BY by alias
        /// refers to bracketed names. With GroupByCalcColumns true, calculated columns group by
        /// their own expression rather than by their underlying fields.
        /// </summary>
        private void SetEntitySqlFormats()
        {
            Formats.SqlSyntax = SqlSyntax.EntitySql;
            Formats.DateFormat = "\"DATETIME\"\\'yyyy-MM-dd\\'";
            Formats.DateTimeFormat = "\"DATETIME\"\\'yyyy-MM-dd HH:mm\\'";
            Formats.TimeFormat = "\"DATETIME\"\\'HH:mm\\'";
            Formats.OrderByStyle = OrderByStyles.obsByAlias;
            Formats.TrueValue = "true";
            Formats.FalseValue = "false";
            Formats.QuoteTime = false;
            Formats.QuoteBool = false;
            
            Formats.QuoteColumnAlias = true;
            Formats.SqlQuote1 = '[';
            Formats.SqlQuote2 = ']';
            Formats.IdentQuote1 = '[';            
            Formats.IdentQuote2 = ']';
            
            Formats.MoneySuffix = "M";
            
            
            Formats.UseDbName = false;
            Formats.UseSchema = false;
            Formats.UseAsInFrom = true;
            Formats.UseTableAlias = true;
            Formats.UseEntityContainerName = true;

            Formats.GroupByCalcColumns = true;
            Formats.SupportPaging = false;
        }

        protected override QueryBuilderResult CreateResult()
	    {
	        return _result;
	    }

        /// <summary>
        /// Hides the base Result with the typed statement, so callers can use its Entity SQL
        /// members without a cast.
        /// </summary>
        public new EntitySqlStatement Result
        {
            get 
            {
                return _result; 
            }
        }

		/// <summary>
		/// Builds with no extra columns and no extra conditions.
		/// </summary>
		public bool BuildSQL()
        {
            return this.BuildSQLEx("", "");
        }

        /// <summary>
        /// False without a root condition group, a result or any used table. Otherwise it is true
        /// if there is a selected column, a sort-only column or an enabled condition directly under
        /// the root. Conditions inside nested groups are not examined.
        /// </summary>
        public bool CanBuild
        {
            get
            {
                if (Query.Root == null || _result == null) 
                    return false;
                if (Query.GetUsedTables().Count == 0)
                    return false;
                if (Query.Columns.Count > 0)
                    return true;
                if (Query.JustSortedColumns.Count > 0)
                    return true;
                for (int i = 0; i < Query.Root.Conditions.Count; i++)
                    if (Query.Root.Conditions[i].Enabled) 
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Parameter mode is on only for this build. The finally block turns it off even when
        /// building throws, so later builds are not parameterized by accident.
        /// </summary>
        public bool BuildParamSQL()
        {
            this.ResetSqlBuilder();

            bool result = false;
            _isParamMode = true;
            try {
                result = this.BuildSQL();
            }
            finally {
                _isParamMode = false;
            }
            return result;
        }

        /// <summary>
        /// Returns true when the join tree has a root; BuildJoins throws when the query uses no
        /// entity. extraColumns is only stored on the query here. extraConditions is raw text
        /// appended to WHERE, preceded by AND only if WHERE already has non-blank text, so with no
        /// other conditions it becomes the whole clause.
        /// </summary>
        public bool BuildSQLEx(string extraColumns, string extraConditions)
        {
            Query.Validate();
            this.ResetSqlBuilder();

            //gather data about used tables
            this.usedEntities = this.Query.GetUsedEntities();
            // Clearing the root lets BuildJoins pick a fresh one from this build's entities; the
            // statement's earlier contents are then cleared.
            this.Result.SetRootEntity(null);
            this.Result.ClearAll();
            Query.ExtraColumns = extraColumns;
            this.BuildJoins();

            this.ProcessColumns();
            // The same root group is walked twice: the first pass emits only non-HAVING conditions
            // and the second only HAVING ones.
            this.ProcessConditionGroup(Query.Root, false, "  ");
            this.ProcessConditionGroup(Query.Root, true, "  ");
            if (!Query.ExtraConditions.IsEmpty)
            {
                if (Result.WhereClause.Trim() != string.Empty)
                    Result.AddToWhereClause(" AND ");
                this.ProcessConditionGroup(Query.ExtraConditions, false, "  "); 
            }
           
            if (!Utils.IsStrNullOrEmpty(extraConditions))
            {
                if (Result.WhereClause.Trim() != string.Empty)
                    Result.AddToWhereClause(" AND ");
                Result.AddToWhereClause(extraConditions);
            }
            
            return (Result.RootEntity != null);
        }

        /// <summary>
        /// Clears needGroupBy so a GROUP BY flag from an earlier build does not carry over;
        /// ProcessColumns and the condition passes set it again when needed.
        /// </summary>
        protected void ResetSqlBuilder()
        {
         
            this.ResetParamsIfNeeded();
            
            Result.needGroupBy = false;
        }


        #region ---------- Building FROM section ------------


        /// <summary>
        /// The first used entity becomes the tree root, and each used entity is then joined in list
        /// order. The root itself is passed over by JoinEntityEx because it is already in the tree.
        /// </summary>
        private void BuildJoins()
        {
            if (Query.GetUsedEntities().Count == 0)
                throw new Query.Error(this.Query.Texts.Get("MsgNotInfoToBuild"));

            
            if (Result.RootEntity == null)
                Result.SetRootEntity(usedEntities[0]);

            foreach (Entity entity in usedEntities)
            {
                this.JoinEntity(entity);
            }
        }

        /// <summary>
        /// The target starts the exclusion list, so it is never chosen as the start of a path to
        /// itself.
        /// </summary>
        private void JoinEntity(Entity entity)
        {
            List<Entity> excludeEntities = new List<Entity>();
            excludeEntities.Add(entity);
            this.JoinEntityEx(entity, excludeEntities);
        }

        /// <summary>
        /// Picks the shortest model path that starts at any used entity not excluded and ends at
        /// the target. Ties keep the first path found, because only a strictly shorter path
        /// replaces it. Example: when joining Regions with used entities Orders, Customers and
        /// Regions, the path Orders, Customers, Regions of three loses to Customers, Regions of
        /// two.
        /// </summary>
        private void JoinEntityEx(Entity entity, List<Entity> excludeEntities)
        {
            Query.CheckDataModel();

            // An entity already in the tree is left alone, which also ends the recursion.
            if (Result.RootEntity.FindEntityByName(entity.Name) != null) return;

            List<Entity> minPath = null;
            foreach (Entity ent in usedEntities)
            {
                if (excludeEntities.IndexOf(ent) < 0)
                {
                    var path = ((DbModel)this.Model).CalcEntityPath(ent, entity);
                    if (path != null)
                    {
                        if (minPath == null || minPath.Count > path.Count)
                            minPath = path;
                    }
                }
            }

            // When there is no path, the Error setting throws with both entity names, Cross
            // attaches the entity directly under the root with a cross link, and any other setting
            // leaves it out of the tree.
            if (minPath == null) 
            {

                if (Query.NoPathResolution == NoPathResolution.Error)
                    throw new DataModel.Error(string.Format(Query.Texts.Get("errPathBetweenTables"), Result.RootEntity.Entity.Name, entity.Name));
                else if (Query.NoPathResolution == NoPathResolution.Cross)
                {
                    DbEntityLink link = new DbEntityLink();
                    link.Entity1 = Result.RootEntity.Entity;
                    link.Entity2 = entity;
                    link.LnkType = TableLinkType.Cross;
                    this.Result.RootEntity.AddChildEntity(entity, link);
                }
            }
            else
            {
                //in case the first entity of the path is missing from the current query 
                if (Result.RootEntity.FindEntityByName(minPath[0].Name) == null)
                {
                    // Adding the start to the exclusion list before recursing stops the recursive
                    // search from choosing that start as its own starting point.
                    excludeEntities.Add(minPath[0]);
                    this.JoinEntityEx(minPath[0], excludeEntities);
                }
                // Each step attaches the next entity under its predecessor, using the model link
                // between them. Steps already in the tree are skipped, and parameters written in a
                // link's condition text are registered in QueryParams.
                for (int i = 0; i < minPath.Count - 1; i++)
                {
                    var link = ((DbModel)this.Model).FindLinkByEntities(minPath[i], minPath[i + 1]);
                    if (Result.RootEntity.FindEntityByName(minPath[i + 1].Name) == null)
                    {
                        this.Result.RootEntity.FindEntityByName(minPath[i].Name).AddChildEntity(minPath[i + 1], link);
                        if (link != null && !string.IsNullOrEmpty(link.ConditionExpr))
                        {
                            QueryParams.ExtractFromExpr(link.ConditionExpr);
                        }
                    }
                }
            }
        }

        #endregion

        #region ---------- Building SELECT section --------------

        /// <summary>
        /// Only sets needGroupBy when a column is aggregate; no SELECT text is written here.
        /// </summary>
        private void ProcessColumns()
        {
            foreach (Column column in Query.Columns)
            {
                if (column.IsAggregate)
                {
                    Result.needGroupBy = true;
                }
            }
        }

        #endregion

        #region ---------- Building WHERE and HAVING sections ----------
  

        /// <summary>
        /// Emits, in order and inside one pair of parentheses, the enabled conditions of one group
        /// that belong to the current pass, and recurses into subgroups with two more spaces of
        /// indent. Any uses OR and All uses AND; None and NotAll use the same joiners under NOT.
        /// Example: NotAll with enabled A and B in the WHERE pass gives NOT ( A AND B ), with A and
        /// B carrying their indent. A group with nothing to emit in this pass writes no parentheses
        /// at all.
        /// </summary>
        private void ProcessConditionGroup(Condition group, 
            bool processHavingRows,
            string ident
            )
        {
            if (group.Conditions.Count == 0)
                return;
            
            string s;

            switch (group.Linking)
            {
                case Condition.LinkType.None:
                case Condition.LinkType.Any:
                    s = " OR ";
                    break;
                default:
                    s = " AND ";
                    break;
            }

            string tmpCoda;

            TableList curList = new TableList();
            
            // isFirst turns true once a condition has been written. From then on each later
            // condition is preceded by the joiner, and at the end the flag decides whether a
            // closing parenthesis is needed.
            bool isFirst = false;
            foreach (Condition subCond in group.Conditions)
            {
                if (subCond.Enabled)
                {
                    if (subCond.IsHaving == processHavingRows)
                    {
                        if (subCond.IsHaving)
                        {
                            Result.needGroupBy = true;
                        }

                        if (isFirst)
                        {
                            if (processHavingRows)
                                Result.AddToHavingClause(s);
                            else
                                Result.AddToWhereClause(s);
                        }

                        if (!isFirst)
                        {
                            if (group.Linking == Condition.LinkType.None ||
                                 group.Linking == Condition.LinkType.NotAll)
                                tmpCoda = "NOT (";
                            else
                                tmpCoda = "(";

                            if (processHavingRows)
                                Result.AddToHavingClause(tmpCoda);
                            else
                                Result.AddToWhereClause(tmpCoda);

                        }
                        isFirst = true;
                        if (subCond.IsGroup)
                        {
                            this.ProcessConditionGroup(subCond, processHavingRows, ident + "  ");
                        }
                        else
                        {
                            // curList is reused, so it is cleared before collecting this
                            // condition's tables. Its first entry picks the join for in-join
                            // conditions.
                            curList.Clear();
                            subCond.CollectUsedTables(curList);

                            // The operator's template holds 1-based placeholders {exprN},
                            // {exprN.table} and {exprN.field}. For an attribute reference the last
                            // two take its first table's SQL name and its field name; otherwise
                            // they become empty text. Example: template {expr1} = {expr2} over
                            // Orders.Total and the constant 100 can give Orders.Total = 100.
                            StringBuilder sqlExpr = new StringBuilder(subCond.Operator.Expr);

                            ScalarExprOptions exprOptions2 = ScalarExprOptions.ProcessMacro;
                            if (subCond.IsParameterized)
                                exprOptions2 |= ScalarExprOptions.IsParamMode;

                            for (int i = 0; i < subCond.Expressions.Count; i++)
                            {
                                // EscapeDef is cleared for each expression, and whatever computing
                                // that expression leaves in it is appended after the template
                                // text.
                                EscapeDef = "";
                                EqExpression tmpExpr = subCond.Expressions[i];
                                string exprSql = CalcSQLExpr(subCond, i);
                                exprSql = EqExpression.ApplyCustomFunc(tmpExpr.CustomFunc, exprSql);

                                string tableName = "";
                                string fieldName = "";
                                var entAttr = tmpExpr.Attribute as DbEntityAttr;
                                if (entAttr != null)
                                {
                                    if (entAttr.Tables.Count > 0)
                                        tableName = entAttr.Tables[0].GetSqlName(Formats);
                                    fieldName = entAttr.GetSqlName(Formats, false);
                                }

                                sqlExpr.Replace("{expr" + (i + 1) + "}", exprSql);
                                sqlExpr.Replace("{expr" + (i + 1) + ".table}", tableName);
                                sqlExpr.Replace("{expr" + (i + 1) + ".field}", fieldName);
                                sqlExpr.Append(EscapeDef);
                            }

                          

                            ProcessMacros(subCond, sqlExpr, subCond.DefaultOperand.DataType, exprOptions2);
                           
                            // A CondSqlGen handler on the query may supply its own SQL; when
                            // Query.OnCondSqlGen returns true, that text replaces the generated
                            // text entirely.
                            CondSqlGenEventArgs args = new CondSqlGenEventArgs(subCond, sqlExpr.ToString());
                            if (Query.OnCondSqlGen(args)) 
                            {
                                sqlExpr.Length = 0;
                                sqlExpr.Append(args.SQL);
                            }

                            // HAVING conditions go to the HAVING clause, in-join conditions go to
                            // the join of their first table, and the rest go to WHERE.
                            if (processHavingRows)
                            {
                                Result.AddHavingCondition(ident + sqlExpr.ToString());
                            }
                            else if (subCond.IsInJoin)
                            {
                                Result.AddToAppropriateJoin(curList[0], sqlExpr.ToString());
                            }
                            else
                            {
                                Result.AddCondition(ident + sqlExpr.ToString());
                            }
                        }
                    }
                }

            }
            if (isFirst)
            {
                if (processHavingRows)
                    Result.AddToHavingClause(" )");
                else
                    Result.AddToWhereClause(" )");
            }
        }

        /// <summary>
        /// Turns expression expIndex of a condition into SQL. Operands after the first that are not
        /// attribute references first get wildcard handling from the operator. A scalar constant is
        /// processed as a single value. A list constant is split on commas and semicolons, and each
        /// item is processed separately and rejoined with commas, so 1;2 becomes two processed
        /// values joined by a comma. A non-constant expression uses its SQL text, wrapped in
        /// Formats.LowerFuncName when the operator is case-insensitive.
        /// </summary>
        private string CalcSQLExpr(Condition cnd, int expIndex)
        {
            ScalarExprOptions exprOptions = ScalarExprOptions.None;
            if (cnd.Operator.CaseInsensitive)
            {
                exprOptions |= ScalarExprOptions.CaseInsensitive;
            }
            
            EqExpression ex = cnd.Expressions[expIndex];
            string value = ex.Value;
            if (expIndex > 0 && !(ex is EntityAttrExpr))
            {
                value = AddWildSymbols(cnd.Operator, value);
            }

            if (ex is ConstExpr)
            {
                if (ex.Kind == DataKind.dkList)
                {
                    string delimiters = ",;";
                    StringTokenizer tokenizer = new StringTokenizer(new StringBuilder(value), delimiters, "");
                    StringBuilder resBuilder = new StringBuilder(value.Length);
                    string token = tokenizer.FirstToken();
                    while (token != null)
                    {
                        if (delimiters.IndexOf(token) < 0)
                        {
                            if (resBuilder.Length > 0)
                                resBuilder.Append(",");

                            resBuilder.Append(this.CalcScalarExpr(cnd, token, ex.DataType, exprOptions));
                        }
                        token = tokenizer.NextToken();
                    }
                    value = resBuilder.ToString();
                }
                else if (ex.Kind == DataKind.dkScalar)
                {
                    value = CalcScalarExpr(cnd, value, ex.DataType, exprOptions);
                }
            }
            else
            {
                value = ex.GetSqlExpr(this.Formats, null);
                if (cnd.Operator.CaseInsensitive)
                {
                    value = Formats.LowerFuncName + "(" + value + ")";
                }
            }
            return value;
        }



        #endregion

        /// <summary>
        /// Adds the N prefix to string constants with non-ASCII characters when PrefixUnicodeConsts
        /// is on; if the base gives 'café', the result is N'café'. The non-ASCII check looks at the
        /// raw value, not the processed result.
        /// </summary>
        protected override string ProcessScalarValue(Condition cnd, string value, DataType dataType, ScalarExprOptions exprOptions)
        {
            string result = base.ProcessScalarValue(cnd, value, dataType, exprOptions);
            if (dataType == DataType.String && Formats.PrefixUnicodeConsts && Utils.ContainsNonAscii(value))
            {
                result = "N" + result;
            }
            return result;
        }

        public event CondSqlGenEventHandler CondSqlGen;
        
        /// <summary>
        /// Raises CondSqlGen only when at least one handler is attached.
        /// </summary>
        protected virtual void OnCondSqlGen(CondSqlGenEventArgs e)
        {
            if (CondSqlGen != null)
            {
                CondSqlGen(this, e);
            }
        }
	}
}
