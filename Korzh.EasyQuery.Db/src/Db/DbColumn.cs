/*
 * Turns a query column into the SQL fragments a statement needs: the SELECT item with its optional
 * alias, the ORDER BY item and the GROUP BY item. Each fragment is built from the column's
 * expression and shaped by the DbQueryFormats passed in, so the same column can give different
 * text for different dialects. The alias is created lazily by GetAlias and made unique among the
 * sibling columns of the parent ColumnList. Changing Sorting keeps the parent query's
 * SortedColumns list in step. Replacing the expression moves the change handler to the new
 * expression and raises a column-changed notification.
 */
using System.Text;

namespace Korzh.EasyQuery.Db
{
    public class DbColumn : Column
    {
        /// <summary>
        /// One list instance is kept for the column's lifetime and refilled in place, so a
        /// reference taken from UsedTables earlier changes on the next read.
        /// </summary>
        private TableList usedTables;
        
        /// <summary>
        /// Every read rebuilds the list from the current expression, so it always reflects the
        /// expression as it is now.
        /// </summary>
        public TableList UsedTables
        {
            get { FillTablesList(); return usedTables; }
        }

        public DbModel Model
        {
            get { return (DbModel)base.Model; }
            set { base.Model = value; }
        }

        /// <summary>
        /// When calculated columns may not appear in GROUP BY, a non-aggregate calculated attribute
        /// is replaced by the fields its expression uses, joined by commas with no spaces; for
        /// instance, used fields Price and Qty give Price,Qty. Every other column groups by its own
        /// SQL expression.
        /// </summary>
        public string GetGroupByExpr(DbQueryFormats formats)
        {
            System.Collections.Generic.List<string> usedCalcFields;
            var entAttr = Expr.Attribute as DbEntityAttr;

            if (!formats.GroupByCalcColumns && 
                entAttr != null &&
                entAttr.Kind == EntAttrKind.eaCalculated &&
                !entAttr.IsAggregate
                )
            {
                usedCalcFields = Model.ExcludeFieldsFromExpr(entAttr.Expr);
                var sb1 = new System.Text.StringBuilder();

                foreach (string s1 in usedCalcFields)
                {
                    if (sb1.Length > 0)
                    {
                        sb1.Append(",");
                    }
                    sb1.Append(s1);
                }
                return sb1.ToString();
            }

            return Expr.GetSqlExpr(formats, null);
        }

        public DbColumn() : this("", SortDirection.None) {}

        /// <summary>
        /// usedTables is created before anything can read UsedTables. Sorting is then routed
        /// through the overridden setter, which acts only when the value differs from the current
        /// field.
        /// </summary>
        public DbColumn(string dispName, SortDirection sorting) : base(dispName, sorting)
        {
            usedTables = new TableList();
            this.Sorting = sorting;
        }

        /// <summary>
        /// Clears first so tables from an earlier expression do not linger, then lets the
        /// expression add every table it references.
        /// </summary>
        protected void FillTablesList()
        {
            usedTables.Clear();
            Expr.GetUsedTables(usedTables);
        }

        public override EntityAttr BaseAttr
        {
            get { return Expr.Attribute; }
        }

        /// <summary>
        /// Builds a new expression of the kind given by tag, copies the old expression's content
        /// into it and swaps it in. An aggregate result takes over the column's distinct flag and
        /// gets the first model aggregate function suited to its data type.
        /// </summary>
        protected override void RecreateExpression(int tag)
        {
            CheckDataModel();

            EqExpression oldExpr = Expr;
            EqExpression newExpr = Expr;

            newExpr = EqExpression.Create(Model, tag);
            newExpr.AssignExpr(oldExpr);
            Expr = newExpr;

            if (Expr is AggrFuncExpr)
            {
                ((AggrFuncExpr)Expr).Distinct = distinct;
                ((AggrFuncExpr)Expr).Function = this.GetDefaultAggrFunc(Expr.DataType);
            }

            // The handler is detached from the old expression and attached to the new one, so only
            // the current expression reports content changes to this column.
            oldExpr.ContentChange -= ExprChangeHandler;
            Expr.ContentChange += ExprChangeHandler;

            RegenerateCaption();
            OnColumnChanged(ColumnChangeType.ctExprChanged);
        }

        /// <summary>
        /// Walks the model's aggregate functions in their stored order and returns the first
        /// suitable one, or null when none fits. For example, if the list begins SUM, COUNT and the
        /// type is not a range type, COUNT is returned.
        /// </summary>
        private AggrFunction GetDefaultAggrFunc(DataType argType)
        {
            CheckDataModel();

            AggrFunction result = null;
            foreach (AggrFunction afunc in Model.AggrFunctions)
            {
                if (IsAggrFuncSuitableForType(afunc, argType))
                {
                    result = afunc;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// COUNT fits every type, SUM and AVG fit only range types, and MIN and MAX fit range or
        /// time types; any other function ID is treated as fitting.
        /// </summary>
        private bool IsAggrFuncSuitableForType(AggrFunction func, DataType argType)
        {
            if (func.ID == "COUNT")
            {
                return true; // suitable for all data types
            }
             
            if (func.ID == "SUM" || func.ID == "AVG")
            {
                return DataTypeList.RangeDataTypes.Contains(argType);
            }
            
            if (func.ID == "MIN" || func.ID == "MAX")
            {
                return DataTypeList.RangeDataTypes.Contains(argType) ||
                    DataTypeList.TimeDataTypes.Contains(argType);
            }
            return true;
        }


        /// <summary>
        /// Returns an Alias for a column
        /// If the alias is empty it generates and the new random one
        /// If the alias is completed it quotes it if needed and return it back
        /// </summary>
        public string GetAlias(DbQueryFormats formats)
        {
            // The flag triggers a one-time rebuild. RegenerateAlias clears it, so later calls
            // reuse the stored alias.
            if (needAliasRegeneration)
            {
                RegenerateAlias(formats);
            }

            string result = Alias;

            // Characters that DbUtils reports as non-alpha become underscores, and the length
            // stays the same.
            if (formats.AlphaAlias)
            {
                result = ChangeNotAlphaSymbolsTo(result, '_');
            }

            // Quoting is applied to the returned copy only; the stored Alias stays unquoted.
            if (DbUtils.NeedQuoting(result) || formats.QuoteColumnAlias)
            {
                result = formats.SqlQuote1.ToString() + result + formats.SqlQuote2.ToString();
            }
            return result;
        }


        /// <summary>
        /// Replaces characters in place on a builder copy, so the result always has the input's
        /// length.
        /// </summary>
        private string ChangeNotAlphaSymbolsTo(string s, char c)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(s);
            for (int i = 0; i < builder.Length; i++)
            {
                if (DbUtils.IsNonAlphaSymbol(builder[i]))
                {
                    builder[i] = c;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// True for the double and single quote marks, both square brackets, the at sign,
        /// semicolon, comma and period; false for every other character.
        /// </summary>
        private bool IsSuspiciousSymbol(char c)
        {
            switch (c)
            {
                case '\"':
                case '\'':
                case '[':
                case ']':
                case '@':
                case ';':
                case ',':
                case '.':
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Each suspicious character becomes an underscore, so a caption Sales.Total becomes
        /// Sales_Total.
        /// </summary>
        private string RemoveSuspiciousSymbols(string s)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(s);

            for (int i = 0; i < builder.Length; i++)
            {
                if (IsSuspiciousSymbol(builder[i]))
                {
                    builder[i] = '_';
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Derives the alias from the caption, or Col when the caption is blank, with
        /// identifier-breaking characters turned into underscores, and cuts it to MaxIdentLen when
        /// that is positive. If a sibling already uses the name, numeric suffixes from 2 upward are
        /// tried until one is free. Example with MaxIdentLen 8 and caption Total Sales: the first
        /// try is Total Sa; if that is taken, the base is cut to 7 characters and Total S2 is
        /// tried, then Total S3.
        /// </summary>
        private void RegenerateAlias(DbQueryFormats formats)
        {
            needAliasRegeneration = false;

            string tmpName = string.IsNullOrEmpty(Caption)? "Col" : Caption;

            tmpName = RemoveSuspiciousSymbols(tmpName);

            // The alias is emptied before the uniqueness search, so a lookup that reaches this
            // column sees an empty alias rather than its old one.
            this.Alias = string.Empty;
            string catName = tmpName;
            if (formats.MaxIdentLen > 0 && catName.Length > formats.MaxIdentLen)
            {
                catName = catName.Substring(0, formats.MaxIdentLen);
            }
            var tmp = 1;

            // Without a parent list there is nothing to collide with, so the truncated caption is
            // used as it is.
            if (this.Parent != null)
            {
                while (((ColumnList)this.Parent).FindByAlias(catName) != null)
                {
                    tmp++;
                    string suffix = tmp.ToString();
                    string baseName = tmpName;
                    if (formats.MaxIdentLen > 0 && baseName.Length + suffix.Length > formats.MaxIdentLen)
                    {
                        baseName = baseName.Substring(0, System.Math.Max(0, formats.MaxIdentLen - suffix.Length));
                    }
                    catName = baseName + suffix;
                }
            }

            // The base name is shortened before the suffix is added, so the suffix is kept within
            // the maximum identifier length.
            if (formats.MaxIdentLen > 0 && catName.Length > formats.MaxIdentLen)
            {
                catName = catName.Substring(0, formats.MaxIdentLen);
            }
            this.Alias = catName;
        }
        
        /// <summary>
        /// Switching from None to a direction appends the column to the parent query's
        /// SortedColumns. Switching to None removes it from both SortedColumns and
        /// JustSortedColumns. Changing between two directions leaves the lists alone.
        /// ctSortOptionChanged is raised only when the value differs.
        /// </summary>
        public override SortDirection Sorting
        {
            get { return sorting; }
            set
            {
                if (value != sorting)
                {
                    DbQuery curQuery = (DbQuery)ParentQuery;
                    if (curQuery != null)
                    {
                        // BeginUpdate is paired with EndUpdate in the finally block, so the list's
                        // update state is closed even if Add or Remove throws.
                        curQuery.SortedColumns.BeginUpdate();
                    }
                    try
                    {
                        SortDirection lastSorting = sorting;
                        sorting = value;

                        if (lastSorting == SortDirection.None)
                        {
                            if (curQuery != null && curQuery.SortedColumns.IndexOf(this) < 0)
                            {
                                curQuery.SortedColumns.Add(this);
                                if (curQuery.SortedColumns.IndexOf(this) < 0)
                                {
                                    sorting = lastSorting; // if column form a different query do not change the current sorting
                                }
                            }
                        }
                        else
                        {
                            if (sorting == SortDirection.None && curQuery != null)
                            {
                                curQuery.SortedColumns.Remove(this);
                                curQuery.JustSortedColumns.Remove(this);
                            }
                        }
                    }
                    finally
                    {
                        if (curQuery != null)
                        {
                            curQuery.SortedColumns.EndUpdate();
                        }
                    }
                    OnColumnChanged(ColumnChangeType.ctSortOptionChanged);
                }
            }
        }
       
        /// <summary>
        /// For a selected column the style decides the text: obsByIndex gives the 1-based position,
        /// so Index 2 yields 3; obsByAlias gives the quoted alias when the column uses one;
        /// otherwise the SQL expression is used. A column with IsJustSorting set always uses its
        /// expression. Desc appends DESC, as in 3 DESC, while any other direction adds nothing.
        /// </summary>
        public string GetOrderByExpr(DbQueryFormats formats)
        {
            string tmpRes;

            if (!IsJustSorting)
            {
                if (formats.OrderByStyle == OrderByStyles.obsByIndex)
                {
                    tmpRes = (this.Index + 1).ToString();
                }
                else
                {
                    if (formats.OrderByStyle == OrderByStyles.obsByAlias && this.UseAlias(formats))
                    {
                        tmpRes = this.GetAlias(formats);
                    }
                    else
                    {
                        tmpRes = this.Expr.GetSqlExpr(formats, null);
                    }
                }
            }
            else
            {
                tmpRes = this.Expr.GetSqlExpr(formats, null);
            }

            if (Sorting == SortDirection.Desc)
            {
                tmpRes += " DESC";
            }
            return tmpRes;
        }

        /// <summary>
        /// Wraps the expression SQL in the column's custom function, then appends AS and the alias
        /// when UseAlias allows it, as in Orders.Total AS Total.
        /// </summary>
        public string GetSelectExpr(DbQueryFormats formats)
        {
            string tmpRes = Expr.GetSqlExpr(formats, null);

            tmpRes = EqExpression.ApplyCustomFunc(Expr.CustomFunc, tmpRes);
                    
            if (UseAlias(formats))
            {
                tmpRes += " AS " + GetAlias(formats);
            }
            return tmpRes;
        }

        /// <summary>
        /// An entity attribute with UseAlias turned off never gets an alias. Otherwise caNever
        /// means no alias. caIfNeeded gives one to any expression that is not a plain attribute
        /// reference, and to an attribute reference whose non-empty caption differs from its SQL.
        /// Any other setting always aliases. Example: under caIfNeeded, caption Customer Name over
        /// Customers.Name gets an alias.
        /// </summary>
        public bool UseAlias(DbQueryFormats formats)
        {
            bool isEntityAttr = true;
            if (Expr.Attribute is DbEntityAttr) {
                isEntityAttr = ((DbEntityAttr)this.Expr.Attribute).UseAlias;
            }

            if (isEntityAttr)
            {
                switch (formats.UseColumnAliases)
                {
                    case ColumnAliasesUsage.caNever: 
                        return false;
                    case ColumnAliasesUsage.caIfNeeded:
                        return !(Expr is EntityAttrExpr) || (Caption != Expr.GetSqlExpr(formats, null) && Caption != "");
                    default:
                        return true;
                }
            }
            return false;
        }
    }
}
