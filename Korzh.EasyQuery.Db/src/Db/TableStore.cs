/*
 * Holds the model's own table list. Each inserted table gets Store pointing here, which also
 * decides how its priority is interpreted. Removing or clearing tables also removes the model's
 * links to them and prunes entity attributes bound to them. Entities left with no attributes and
 * no sub-entities are dropped. In JSON the store is an array of table objects, and each object's
 * "tag" picks the class to create.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Korzh.EasyQuery.Db
{
    public class TableStore: TableList
    {
        private DbModel _model;

        public TableStore(DbModel model) : base()
        {
            _model = model;
        }

        internal DataModel Model { get { return _model; } }
        
        public DbTable AddDbTable(string name, string alias, string schema) {
            return AddDbTable(name, alias, schema, String.Empty);
        }

        /// <summary>
        /// Returns an existing table only when alias, name, schema and database name all match
        /// exactly and case-sensitively. Otherwise it creates a new one. Add then throws if another
        /// table already uses that alias with different details. In the initializer, Name is set
        /// first and sets Alias to the name; the explicit alias then overrides it.
        /// </summary>
        public DbTable AddDbTable(string name, string alias, string schema, string dbName)
        {
            var tbl = (DbTable)this.FirstOrDefault(t => t.Alias == alias && t.GetTableName() == name 
                                                    && t.SchemaName == schema && t.DBName == dbName);
            if (tbl == null) {
                tbl = new DbTable {
                    Name = name,
                    Alias = alias,
                    SchemaName = schema,
                    DBName = dbName
                };
                Add(tbl);
            }
            return tbl;
        }

        protected override void InsertItem(int index, Table item)
        {
            // Store is set before the base insert, so IsOldPriority is known by the time the table
            // becomes part of the list.
            item.Store = this;
            base.InsertItem(index, item);
        }

        /// <summary>
        /// Attributes and links are cleaned up while the table is still in the list, then it is
        /// removed and the alias index is rebuilt.
        /// </summary>
        protected override void RemoveItem(int index)
        {
            Table table = this[index];

            ProcessAttributesForTableRemove(_model.EntityRoot, table);

            _model.Links.RemoveByTable(table);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            // All model links go at once, since every table is being removed.
            _model.Links.Clear();
            //remove all attributes referencing to this table from the model
            foreach(var table in this)
            {
                ProcessAttributesForTableRemove(_model.EntityRoot, table);
            }

            //finally clear the table
            base.ClearItems();
        }

        /// <summary>
        /// Every attribute is cast to DbEntityAttr. A virtual attribute only drops this table from
        /// its Tables; other attributes are removed outright. Walking backward also keeps the
        /// unvisited indices valid after a removal.
        /// </summary>
        private void ProcessAttributesForTableRemove(Entity entity, Table table)
        {
            //NOTE: here we iterate the Attributes collection from the end to the top.
            //It is needed as removing items from end is much faster in .Net collections
            for (var i = entity.Attributes.Count - 1; i >= 0; i--)
            {
                var attr = (DbEntityAttr)entity.Attributes[i];
                if (attr.Tables.Contains(table))
                {
                    if (attr.IsVirtual)
                    {
                        attr.Tables.Remove(table);
                    }
                    else
                    {
                        entity.Attributes.Remove(attr); 
                    }
                }
            }

            for (var i = entity.SubEntities.Count - 1; i >= 0; i--)
            {
                Entity subEntity = entity.SubEntities[i];
                ProcessAttributesForTableRemove(subEntity, table);
                // Pruning happens after the recursion, so a chain of entities that becomes empty
                // collapses from the bottom up.
                if (subEntity.Attributes.Count == 0 && subEntity.SubEntities.Count == 0)
                    entity.SubEntities.RemoveAt(i);
            }
        }

        public async Task ReadFromJsonAsync(JsonReader reader, CancellationToken ct = default)
        {
            if (reader.TokenType != JsonToken.StartArray)
                throw new BadJsonFormatException(reader.Path);

            while (await reader.ReadAsync(ct).ConfigureAwait(false) && reader.TokenType != JsonToken.EndArray)
            {
                if (reader.TokenType == JsonToken.StartObject)
                {
                    // Each object is loaded whole so that "tag" can be read wherever it appears in
                    // the object. The inner reader is advanced once to StartObject, as
                    // Table.ReadFromJsonAsync requires.
                    var tableJObj = await JObject.LoadAsync(reader, ct).ConfigureAwait(false);
                    var tableJsonReader = tableJObj.CreateReader();
                    await tableJsonReader.ReadAsync(ct).ConfigureAwait(false);
                    var tableTag = tableJObj["tag"].ToString();
                    var table = Table.CreateByClass(tableTag);
                    await table.ReadFromJsonAsync(tableJsonReader, ct).ConfigureAwait(false);
                    // A table whose alias is already present is dropped without error.
                    AddIfNotExists(table);

                    // JObject.LoadAsync should leave the outer reader on the object's EndObject;
                    // anything else is treated as bad format.
                    if (reader.TokenType != JsonToken.EndObject)
                        throw new BadJsonFormatException(reader.Path);
                }
                else
                    throw new BadJsonFormatException(reader.Path);
            }
        }

        public async Task WriteToJsonAsync(JsonWriter writer, CancellationToken ct = default)
        {
            await writer.WriteStartArrayAsync(ct).ConfigureAwait(false);

            foreach (var table in this)
            {
                await table.WriteToJsonAsync(writer, ct).ConfigureAwait(false);
            }

            await writer.WriteEndArrayAsync(ct).ConfigureAwait(false);
        }
    }
}
