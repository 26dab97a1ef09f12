/*
 * Database flavour of the data model: on top of entities and attributes it owns a table store, a
 * link store, table categories and connection parameters. Factory overrides make the base model
 * produce DbOperator, DbEntityAttr and DbQuery objects, so queries built from this model work with
 * tables. New attributes go through AddEntityAttr, which validates the descriptor, copies its
 * tables, fills default operators and assigns a unique ID before attaching the attribute. JSON
 * serialization adds "dbparams", "tables" and "links" properties before the base content,
 * controlled by ModelReadWriteOptions flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Threading;

using EasyData;

using Newtonsoft.Json;

namespace Korzh.EasyQuery.Db
{
    public class DbModel : DataModel
    {
        public DbModel() : base() {
            _dbParams = new DbParameters();
            Tables = new TableStore(this);
            Links = new TableLinkStore(this);

            XmlSerializer = new DbModelXmlSerializer();
        }

        [DefaultValue(true)]
        public bool StoreDbParams { get; set; } = true;

        public override bool IsEmpty => base.IsEmpty && this.Tables.Count == 0;

        public TableStore Tables { get; private set; }

        private TableCategoryList tableCategories = new TableCategoryList();

        public TableCategoryList TableCategories
        {
            get
            {
                return tableCategories;
            }
        }

        /// <summary>
        /// Returns true only when categoryName was not yet known and a new category was created and
        /// added; an empty or null name detaches the table from any category.
        /// </summary>
        public bool SetTableCategory(Table table, string categoryName) {
            bool cleanCategoryNeeded = false;
            if (!string.IsNullOrEmpty(categoryName)) {
                var cat = tableCategories.FindByName(categoryName);
                if (cat == null) {
                    cat = new TableCategory(categoryName);
                    tableCategories.Add(cat);
                    cleanCategoryNeeded = true;
                }
                table.Category = cat;
            }
            else {
                table.Category = null;
            }
            return cleanCategoryNeeded;
        }

        #region Model changing
        /// <summary>
        /// Categories are resolved after the base load finishes, so tables that hold only a
        /// category name are linked to shared TableCategory objects.
        /// </summary>
        public override void OnModelLoaded() {
            base.OnModelLoaded();
            UpdateTableCategories();
        }

        public void UpdateTableCategories() {
            // Tables with the same category name get the same category object; a table whose name
            // is empty keeps its current Category.
            foreach (var table in Tables)
            {
                if (!string.IsNullOrEmpty(table._categoryName)) {
                    var cat = TableCategories.FindByName(table._categoryName);
                    if (cat == null) {
                        cat = new TableCategory(table._categoryName);
                        TableCategories.Add(cat);
                    }
                    table.Category = cat;
                }
            }
        }
        #endregion

        private DbParameters _dbParams;

        public DbParameters DbParams
        {
            get {
                return _dbParams;
            }
        }

        public TableLinkStore Links { get; private set; }

        public override void OnModelChanged()
        {
            base.OnModelChanged();
        }

        /// <summary>
        /// IDs come from the attribute's SQL expression rendered with braces as both identifier and
        /// string quotes, so they do not depend on any database quoting style.
        /// </summary>
        public override void AssignEntityAttrID(EntityAttr attr) {
            var sqlFormat = new SqlFormats();
            sqlFormat.SqlQuote1 = '{';
            sqlFormat.SqlQuote2 = '}';
            sqlFormat.IdentQuote1 = '{';
            sqlFormat.IdentQuote2 = '}';
            string id = "";
            // Virtual attributes take "VEA_" followed by the next number from GetNextEntityAttrId.
            if (attr.IsVirtual)
                id = "VEA_" + GetNextEntityAttrId().ToString();
            else {
                var rootID = (attr as DbEntityAttr).GetSqlExpr(sqlFormat);
                id = rootID;
                // On a clash the counter starts at 2: if the root ID X is taken, X2 is tried, then
                // X3, until EntityRoot finds no attribute with that ID.
                int i = 1;
                while (this.EntityRoot.FindAttributeById(id) != null) {
                    ++i;
                    id = rootID + i.ToString();
                }
            }

            attr.ID = id;
        }

        /// <summary>
        /// Adds a copy of fromTable under a unique alias and clones the links that touch fromTable
        /// onto the copy. If asked, it also builds an entity whose attributes point at the copy.
        /// </summary>
        public DbTable CreateTableAlias(DbTable fromTable, string aliasName, 
            bool createEntity = true, 
            string entityName = null,
            Func<TableLink, bool> linkFilter = null,
            Func<DbEntityAttr, bool> entityAttrFilter = null
            ) 
        {
            Entity entity;
            DbTable extractedTable = new DbTable((Table)fromTable);
            // GetUniqueAlias may change the name, while the entity name below falls back to the
            // requested aliasName, not the final alias.
            extractedTable.Alias = Tables.GetUniqueAlias(aliasName);
            Tables.Add(extractedTable);
            var foundLinks = new List<TableLink>();
            foreach (TableLink knownLink in this.Links) {
                // When a link joins fromTable to itself, only its Table1 side is moved to the
                // copy.
                if ((knownLink.Table1 == fromTable) || (knownLink.Table2 == fromTable)) {
                    if (linkFilter == null || linkFilter(knownLink)) {
                        var addLink = new TableLink();
                        addLink.CopyFrom(knownLink);
                        if (knownLink.Table1 == fromTable)
                            addLink.Table1 = extractedTable;
                        else
                            addLink.Table2 = extractedTable;
                        foundLinks.Add(addLink);
                    }
                }
            }
            // Copies are collected first and added after the loop, so Links is not modified while
            // it is being enumerated.
            Links.AddRange(foundLinks);

            if (createEntity) {
                if (String.IsNullOrEmpty(entityName))
                    entityName = aliasName;
                entity = CreateEntity(null);
                entity.Name = entityName;
                // Every attribute in the tree is visited. Those listing fromTable among their
                // tables and passing entityAttrFilter are cloned, and each clone is bound to the
                // new table alone.
                EntityRoot.Scan(null, attr => {
                    var dbEntityAttr = attr as DbEntityAttr;
                    if (dbEntityAttr.Tables.Contains(fromTable))
                    {
                        if (entityAttrFilter?.Invoke(dbEntityAttr) ?? true)
                        {
                            var desc = new DbEntityAttrDescriptor()
                            {
                                Parent = entity,
                                Expression = dbEntityAttr.Expr
                            };
                            var attrCopy = CreateEntityAttr(desc);
                            attrCopy.CopyFrom(attr);
                            attrCopy.Tables.Clear();
                            attrCopy.Tables.Add(extractedTable);
                            entity.Attributes.Add(attrCopy);
                        }
                    }
                }, true);
                // The entity is created without a parent and then attached directly under
                // EntityRoot.
                EntityRoot.SubEntities.Add(entity);
            }
            return extractedTable;
        }

        #region Query creating

        public override Operator CreateOperator() 
            => new DbOperator(this);


        protected override EntityAttr CreateEntityAttrCore(Entity entity, EntAttrKind kind) 
            => new DbEntityAttr(entity, kind);

        public override Operator CreateNullOperator()
            => CreateOperator("NullOperator", Texts.Get("opNullOperatorCaption"), "{expr1} unrecognized {expr2}", Texts.Get("opNullOperatorFormat"));

        public override Operator CreateOperator(string id, string caption, string expr, string format)
            => new DbOperator(this, id, caption, expr, format);


        public override Query CreateQuery(Query parentQuery = null) {
            var result = new DbQuery(this, parentQuery);
            result.MainSyncContext = MainSyncContext;
            return result;
        }

        #endregion

        public override void Clear()
        {
            base.Clear();
            this.Tables.Clear();
            this.Links.Clear();
        }

        public string PrimaryTableName { get; set; }

        /// <summary>
        /// Unlike the base method, this copies the descriptor's tables into the new attribute.
        /// </summary>
        public DbEntityAttr CreateEntityAttr(DbEntityAttrDescriptor desc)
        {
            var attr = (DbEntityAttr)base.CreateEntityAttr(desc);
            attr.Tables.AddRange(desc.Tables, true);
            return attr;
        }

        public DbEntityAttr AddEntityAttr(DbEntityAttrDescriptor desc)
        {
            ValidateEntityAttrDesc(desc);

            var attr = CreateEntityAttr(desc);

            // Default operators and the ID are set before the attribute joins its entity, so the
            // ID search over EntityRoot does not find the new attribute itself.
            attr.FillOperatorsWithDefaults(this);
            
            AssignEntityAttrID(attr);

            attr.Entity.Attributes.Add(attr);

            return attr;
        }

        protected override void ValidateEntityAttrDesc(EntityAttrDescriptor desc)
        {
            base.ValidateEntityAttrDesc(desc);

            if (!(desc is DbEntityAttrDescriptor dbDesc))
                throw new InvalidOperationException("Desciptor must be of type: " + typeof(DbEntityAttrDescriptor)?.ToString());

            // Data attributes must name at least one table; other kinds may have none.
            if (dbDesc.Kind == EntAttrKind.Data && dbDesc.Tables.Count == 0)
                throw new InvalidOperationException("No tables defined for the new attribute: " + desc.Caption);
        }

        #region Serialization and deserialization

        protected override async Task WriteContentToJsonAsync(JsonWriter writer, ModelReadWriteOptions rwOptions)
        {
            // Each block is written only when its flag is set; the base content is written last.
            if (rwOptions.HasFlag(ModelReadWriteOptions.DbParams))
            {
                await writer.WritePropertyNameAsync("dbparams").ConfigureAwait(false);
                await WriteDbParamsToJsonAsync(writer).ConfigureAwait(false);
            }

            if (rwOptions.HasFlag(ModelReadWriteOptions.DbInfo))
            {
                await writer.WritePropertyNameAsync("tables").ConfigureAwait(false);
                await Tables.WriteToJsonAsync(writer).ConfigureAwait(false);

                await writer.WritePropertyNameAsync("links").ConfigureAwait(false);
                await Links.WriteToJsonAsync(writer).ConfigureAwait(false);
            }

            await base.WriteContentToJsonAsync(writer, rwOptions).ConfigureAwait(false);
        }


        private async Task WriteDbParamsToJsonAsync(JsonWriter writer)
        {
            await writer.WriteStartObjectAsync().ConfigureAwait(false);
            foreach (var param in DbParams)
            {
                await writer.WritePropertyNameAsync(param.Name).ConfigureAwait(false);
                await writer.WriteValueAsync(param.Value).ConfigureAwait(false);
            }
            await writer.WriteEndObjectAsync().ConfigureAwait(false);
        }

        protected override async Task ReadOneModelPropFromJsonAsync(JsonReader reader, string propName)
        {
            switch (propName)
            {
                case "dbparams":
                    // ReadAsync moves the reader from the property name onto the value before the
                    // nested reader takes over.
                    await reader.ReadAsync().ConfigureAwait(false);
                    await ReadDbParamsFromJsonAsync(reader).ConfigureAwait(false);
                    break;
                case "tables":
                    await reader.ReadAsync();
                    await Tables.ReadFromJsonAsync(reader).ConfigureAwait(false);
                    break;
                case "links":
                    await reader.ReadAsync().ConfigureAwait(false);
                    await Links.ReadFromJsonAsync(reader).ConfigureAwait(false);
                    break;
                default:
                    await base.ReadOneModelPropFromJsonAsync(reader, propName).ConfigureAwait(false);
                    break;
            }
        }

        private async Task ReadDbParamsFromJsonAsync(JsonReader reader)
        {
            // Existing parameters are dropped first, so the JSON object replaces them rather than
            // extending them.
            DbParams.Clear();
            if (reader.TokenType != JsonToken.StartObject)
                throw new BadJsonFormatException(reader.Path);

            // Each pass reads a property name and then its value as a string: {"a":"1"} yields one
            // DbParam named a with value 1. The loop ends at the closing EndObject.
            while (await reader.ReadAsync().ConfigureAwait(false) && reader.TokenType != JsonToken.EndObject)
            {
                string name = reader.Value.ToString();
                string value = await reader.ReadAsStringAsync().ConfigureAwait(false);
                DbParams.Add(new DbParam() {
                    Name = name,
                    Value = value
                });
            }
        }

        #endregion
    }
}
