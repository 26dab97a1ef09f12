/*
 * Database query built over a DbModel: it adds SQL options, extra tables and custom-SQL columns to
 * the base query, and works out which tables and entities the query touches. The constructor
 * accepts only a DbModel and a DbQuery parent, which later casts such as (DbQuery)Parent rely on.
 * GetUsedTables rebuilds its list on each call from columns, sorted columns, conditions and extra
 * tables. GetParentQueryRootEntity uses the parent's used tables to build a filtered entity tree.
 * SQL options are included in XML and JSON serialization when the Options flag or StoreOptions is
 * set.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml;
using System.Threading.Tasks;
using System.Threading;

using EasyData;

using Newtonsoft.Json;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// Describes a column given by raw SQL instead of an attribute. CreateColumn turns a non-empty
    /// Sql into a CustomSqlExpr, while FuncId and Expr stay null.
    /// </summary>
    public struct CustomSqlColumnDescriptor : IColumnDescriptor
    {
        public CustomSqlColumnDescriptor(string sql)
        {
            AttrId = null;
            Caption = "";
            FuncId = null;
            Expr = null;
            Sql = sql;
            Sorting = SortDirection.None;
            IsHidden = false;
        }

        public string AttrId { get; set; }
        public string Caption { get; set; }
        public string FuncId { get; }
        public string Sql { get; set; }
        public EqExpression Expr { get; }
        public SortDirection Sorting { get; set; }
        public bool IsHidden { get; set; }
    }

    public class DbQuery : Query
    {
        private UsedTableList _usedTables;
        private TableList _extraTables;

        /// <summary>
        /// The static constructor registers the expression creator once, before the first DbQuery
        /// is created or any static member is used.
        /// </summary>
        static DbQuery() => EqExpression.RegisterCreator(new DbExpressionsCreator());

        private SqlExtras _sqlOptions = new SqlExtras();

        public DbQuery(DataModel model, Query parentQuery) : base(model, parentQuery)
        {
            if (model != null && !(model is DbModel))
            {
                throw new Error("The model should be of type: " + typeof(DbModel)?.ToString());
            }

            if(parentQuery != null && !(parentQuery is DbQuery))
            {
                throw new Error("The parent query should be of type: " + typeof(DbQuery)?.ToString());
            }

            // Model is taken as given and is replaced by the parent query's model only when it is
            // null.
            Model = model;
            this._usedTables = new UsedTableList();
            this._extraTables = new TableList();

            if (Model == null && parentQuery != null)
            {
                this.Model = parentQuery.Model;
            }
        }

        public DbQuery(DataModel model) : this(model, null) { }

        public SqlExtras Options
        {
            get
            {
                return _sqlOptions;
            }
        }

       

        protected override void CoreClear()
        {
            base.CoreClear();
            if (_extraTables != null)
            {
                _extraTables.Clear();
            }
        }

        public TableList ExtraTables
        {
            get
            {
                return _extraTables;
            }
        }

        /// <summary>
        /// The "Options" node is read here only when the Options flag or StoreOptions is set;
        /// otherwise, and for every other node, the base loader handles it.
        /// </summary>
        protected override void LoadNode(System.Xml.XmlReader reader, QueryReadWriteOptions rwOptions)
        {
            if (reader.Name.TextEq("Options")
                && (rwOptions.HasFlag(QueryReadWriteOptions.Options) || StoreOptions))
            {
                _sqlOptions.LoadOptionsFromXmlReader(reader);
            }
            else
            {
                base.LoadNode(reader, rwOptions);
            }
        }

        protected override void SaveNodes(XmlWriter writer, QueryReadWriteOptions rwOptions)
        {
            base.SaveNodes(writer, rwOptions);
            if (rwOptions.HasFlag(QueryReadWriteOptions.Options) || StoreOptions)
            {
                _sqlOptions.SaveToXmlWriter(writer, "Options");
            }
        }

        protected override async Task ReadOnePropFromJsonAsync(JsonReader reader, string propName, QueryReadWriteOptions rwOptions)
        {
            if (propName == "options")
            {
                if (rwOptions.HasFlag(QueryReadWriteOptions.Options) || StoreOptions)
                {
                    await reader.ReadAsync().ConfigureAwait(false);
                    await _sqlOptions.ReadFromJsonAsync(reader).ConfigureAwait(false);
                }
                else
                {
                    // When options are not wanted, SkipAsync passes over the whole value so the
                    // reader lands on the next property.
                    await reader.SkipAsync().ConfigureAwait(false);
                }
            }
            else
            {
                await base.ReadOnePropFromJsonAsync(reader, propName, rwOptions).ConfigureAwait(false);
            }
        }

        protected override async Task WritePropertiesToJsonAsync(JsonWriter writer, QueryReadWriteOptions rwOptions)
        {
            await base.WritePropertiesToJsonAsync(writer, rwOptions).ConfigureAwait(false);

            if (rwOptions.HasFlag(QueryReadWriteOptions.Options) || StoreOptions)
            {
                await writer.WritePropertyNameAsync("options").ConfigureAwait(false);
                await _sqlOptions.WriteToJsonAsync(writer).ConfigureAwait(false);
            }
        }


        /// <summary>
        /// The shared _usedTables list is cleared and refilled each time. Only enabled columns
        /// contribute, and with no model the list stays empty.
        /// </summary>
        private void FillUsedTables()
        {
            this._usedTables.Clear();
            if (Model != null)
            {
                foreach (var col in Columns)
                {
                    if (col.IsEnabled)
                        AddUsedTables(GetUsedTablesForColumn(col));
                }

                foreach (var col in JustSortedColumns)
                {
                    if (col.IsEnabled)
                        this.AddUsedTables(GetUsedTablesForColumn(col));
                }

                ExtraConditions.CollectUsedTables(_usedTables);

                _rootCondition.CollectUsedTables(_usedTables);

                AddUsedTables(_extraTables);
            }
        }

        private TableList GetUsedTablesForColumn(Column column)
        {
            TableList tableList = new TableList();
            column.Expr?.ExtractUsedTables(tableList);
            return tableList;
        }

        /// <summary>
        /// Returns the same list instance on every call, so a list held by a caller changes on the
        /// next call.
        /// </summary>
        public TableList GetUsedTables()
        {
            FillUsedTables();
            return _usedTables;
        }

        /// <summary>
        /// Entities are gathered from enabled columns that have a base attribute, from sorted-only
        /// columns and from the condition tree; duplicates are kept.
        /// </summary>
        public List<Entity> GetUsedEntities()
        {
            var entityList = new List<Entity>();

            foreach (var col in Columns)
            {
                if (col.IsEnabled && col.BaseAttr != null)
                {
                    entityList.Add(col.BaseAttr.Entity);
                }
            }

            foreach (var col in JustSortedColumns)
            {
                if (col.IsEnabled && col.BaseAttr != null)
                {
                    entityList.Add(col.BaseAttr.Entity);
                }
            }

            foreach (var entity in Root.GetUsedEntities())
            {
                entityList.Add(entity);
            }

            return entityList;
        }

        private Entity _parentQueryRootEntity;

        /// <summary>
        /// The tree is built once and cached; later calls return it even if the parent query has
        /// changed.
        /// </summary>
        public override Entity GetParentQueryRootEntity()
        {
            if (_parentQueryRootEntity == null)
            {
                _parentQueryRootEntity = Model.CreateRootEntity();
                AddParentQueryEntities(Model.EntityRoot, _parentQueryRootEntity);
            }
            return _parentQueryRootEntity;
        }

        /// <summary>
        /// Copies the entity tree recursively, keeping only sub-entities marked UseInConditions and
        /// non-virtual attributes bound to a table the parent query uses. An attribute whose tables
        /// include two used tables is copied twice, once per table.
        /// </summary>
        private void AddParentQueryEntities(Entity sourceEntity, Entity destinationEntity)
        {
            // Without a parent query nothing is added, so the cached root entity stays empty.
            if (Parent == null)
                return;

            var usedTabesInParent = ((DbQuery)Parent).GetUsedTables();

            foreach (Entity subEntityE in sourceEntity.SubEntities)
            {
                if (subEntityE.UseInConditions)
                {
                    Entity newSubEntity = Model.CreateEntity(destinationEntity);
                    newSubEntity.Name = subEntityE.Name;
                    foreach (DbEntityAttr attrE in subEntityE.Attributes)
                    {
                        if (!attrE.IsVirtual)
                        {
                            foreach (Table table in attrE.Tables)
                            {
                                if (usedTabesInParent.Contains(table))
                                {

                                    EntityAttr newEntityAttr = subEntityE.Model.CreateEntityAttr(new EntityAttrDescriptor()
                                    {
                                        Parent = attrE.Entity
                                    });

                                    newEntityAttr.CopyFrom(attrE);
                                    newSubEntity.Attributes.Add(newEntityAttr);
                                }
                            }
                        }
                    }

                    // Children are filled before the emptiness check, so an entity with no
                    // matching attributes of its own is still kept when a descendant has some.
                    AddParentQueryEntities(subEntityE, newSubEntity);

                    if (!newSubEntity.IsEmpty)
                    {
                        destinationEntity.SubEntities.Add(newSubEntity);
                    }
                }
            }
        }

        /// <summary>
        /// Null entries are skipped, and tables already present are not added again.
        /// </summary>
        private void AddUsedTables(TableList tableList)
        {
            foreach (var table in tableList)
            {
                if(table != null)
                    this._usedTables.AddIfNotExists(table);
            }
        }

        private NoPathResolution nopathResolution;
        public NoPathResolution NoPathResolution
        {
            get
            {
                return nopathResolution;
            }
            set
            {
                nopathResolution = value;
            }
        }

        #region Query cretion methods

        public override Column CreateColumn(in IColumnDescriptor desc)
        {
            if (desc is CustomSqlColumnDescriptor sqlDesc)
            {
                var col = CreateColumnCore();
                col.Caption = desc.Caption;
                col.Sorting = desc.Sorting;
                col.IsHidden = desc.IsHidden;

                // An empty Sql leaves the column without an expression.
                if (!string.IsNullOrEmpty(sqlDesc.Sql))
                {
                    col.Expr = new CustomSqlExpr(Model);
                    col.Expr.Value = sqlDesc.Sql;
                }
                return col;
            }
            return base.CreateColumn(desc);
        }

        public override EntityAttrExpr CreateParentEntityAttrExpr(EntityAttr attr)
        {
            return new ParentEntityAttrExpr(Model, attr); ;
        }

        public override EqExpression CreateQueryExpr()
        {
            return new QueryExpr(Model);
        }

        /// <summary>
        /// A subquery starts with this query as its parent and a copy of this query's SQL options.
        /// </summary>
        public override Query CreateSubQuery()
        {
            var subquery = new DbQuery(Model, this);
            subquery.Options.CopyFrom(Options);
            return subquery;
        }

        #endregion Query cretion methods

        public override DataModel NewModel()
        {
            return new DbModel();
        }

        /// <summary>
        /// Any model that is not a DbModel is rejected with DataModel.Error.
        /// </summary>
        protected override void CheckModelObject(DataModel model)
        {
            if (!(model is DbModel))
                throw new DataModel.Error("Wrong type of model object. Must be DbModel");
        }

        /// <summary>
        /// A QueryExpr marked as plain SQL is replaced by a CustomSqlExpr built from it; any other
        /// expression is returned unchanged.
        /// </summary>
        internal protected override EqExpression PostProcessExpr(EqExpression expr)
        {
            if (expr is QueryExpr qexpr && qexpr.IsPlainSql)
            {
                return new CustomSqlExpr(Model, qexpr);
            }

            return expr;
        }
    }
}
