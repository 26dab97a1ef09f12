/*
 * Holds a model's table links and keeps each link's parent pointing at this store as links are
 * added, removed or cleared. It also reads and writes the list as a JSON array of link objects.
 * Tables are stored by alias and resolved through the owner model's Tables when read, so those
 * tables must be loaded before the links. The per-link condition objects are read and written by
 * TableLink.Condition itself.
 */
using Korzh.EasyQuery.Db;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace Korzh.EasyQuery.Db
{
    public class LinkStore : TableLinkList
    {
        /// <summary>
        /// Reference to owner model
        /// </summary>
        public DbModel Model { get; }

        /// <summary>
        /// Initializes new instance of the TableLinkList class.
        /// </summary>
        public LinkStore(DbModel dbModel) : base()
        {
            Model = dbModel;
        }

        /// <summary>
        /// The parent is cleared before the item leaves the list, while it can still be reached by
        /// its index.
        /// </summary>
        protected override void RemoveItem(int index)
        {
            this[index].ClearParent();
            base.RemoveItem(index);
        }

        /// <summary>
        /// The parent is set only after the base insert, and every Add, including those done while
        /// reading JSON, goes through here.
        /// </summary>
        protected override void InsertItem(int index, TableLink item)
        {
            base.InsertItem(index, item);
            item.SetParent(this);
        }

        protected override void ClearItems()
        {
            foreach(var link in this)
            {
                link.ClearParent();
            }
            base.ClearItems();
        }

        //======================================================================
        public void RemoveByTable(Table table)
        {
            // Iterates backward so that RemoveAt does not shift the indices that have not been
            // checked yet. Every link that touches the table on either side is removed.
            for (int i = Count - 1; i >= 0; i--)
            {
                TableLink link = (TableLink)this[i];
                if ((link.Table1 == table) || (link.Table2 == table)) {
                    RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// The reader must already be positioned on the array's StartArray token. Each object
        /// becomes a new TableLink that is added to the store only after its EndObject is reached.
        /// Any non-object element, or non-property token inside an object, throws
        /// BadJsonFormatException.
        /// </summary>
        public async Task ReadFromJsonAsync(JsonReader reader)
        {
            if (reader.TokenType != JsonToken.StartArray) throw new BadJsonFormatException(reader.Path); //must be started as array of links
            while (await reader.ReadAsync() && reader.TokenType != JsonToken.EndArray)
            {
                if (reader.TokenType != JsonToken.StartObject) throw new BadJsonFormatException(reader.Path);

                var link = new TableLink();
                while (await reader.ReadAsync() && reader.TokenType != JsonToken.EndObject)
                {
                    if (reader.TokenType == JsonToken.PropertyName)
                    {
                        switch (reader.Value as string)
                        {
                            case "table1":
                                // Tables are looked up by alias in the owner model, so the result
                                // depends on what the model already contains.
                                link.Table1 = Model.Tables.FindByAlias(await reader.ReadAsStringAsync());
                                break;
                            case "table2":
                                link.Table2 = Model.Tables.FindByAlias(await reader.ReadAsStringAsync());
                                break;
                            case "type":
                                // ReadAsInt32Async returns a nullable int; a null JSON value makes
                                // .Value throw. The same applies to "qf" below.
                                link.LnkType = (TableLinkType)(await reader.ReadAsInt32Async()).Value;
                                break;
                            case "qf":
                                link.QuoteFields = (await reader.ReadAsBooleanAsync()).Value;
                                break;
                            case "condExpr":
                                link.ConditionExpr = await reader.ReadAsStringAsync();
                                break;
                            case "conds":
                                // Moves onto the array token. Each element object is read by its
                                // own condition reader, which is expected to consume that object
                                // so that the loop can continue from its end.
                                await reader.ReadAsync();
                                if (reader.TokenType != JsonToken.StartArray) throw new BadJsonFormatException(reader.Path);
                                while (await reader.ReadAsync() && reader.TokenType != JsonToken.EndArray)
                                {
                                    if (reader.TokenType == JsonToken.StartObject)
                                    {
                                        var cond = new TableLink.Condition(link);
                                        await cond.ReadFromJsonAsync(reader);
                                        link.Conditions.Add(cond);
                                    }
                                    else {
                                        throw new BadJsonFormatException(reader.Path);
                                    }
                                }
                                break;
                            default:
                                // Unknown properties are skipped along with any nested value, so
                                // extra fields do not break reading.
                                await reader.SkipAsync();
                                break;
                        }
                    } else
                    {
                        throw new BadJsonFormatException(reader.Path);
                    }
                }
                
                Add(link);
            }
        }

        /// <summary>
        /// Writes the mirror of ReadFromJsonAsync: one object per link with table aliases, type and
        /// quoting flag. "condExpr" is written only when non-empty, and "conds" is always written,
        /// even as an empty array.
        /// </summary>
        public async Task WriteToJsonAsync(JsonWriter writer)
        {
            await writer.WriteStartArrayAsync();
            foreach (var link in this)
            {
                // Both tables are required because their aliases are the only way to find them
                // again when reading.
                if (link.Table1 == null)
                    throw new NullReferenceException("Table1 property cannot be null in a link");

                if (link.Table2 == null)
                    throw new NullReferenceException("Table2 property cannot be null in a link");
                await writer.WriteStartObjectAsync();

                await writer.WritePropertyNameAsync("table1");
                await writer.WriteValueAsync(link.Table1.Alias);

                await writer.WritePropertyNameAsync("table2");
                await writer.WriteValueAsync(link.Table2.Alias);

                await writer.WritePropertyNameAsync("type");
                await writer.WriteValueAsync(link.LnkType);

                await writer.WritePropertyNameAsync("qf");
                await writer.WriteValueAsync(link.QuoteFields);

                if (!string.IsNullOrEmpty(link.ConditionExpr))
                {
                    await writer.WritePropertyNameAsync("condExpr");
                    await writer.WriteValueAsync(link.ConditionExpr);
                }

                await writer.WritePropertyNameAsync("conds");
                await writer.WriteStartArrayAsync();
                foreach(var cond in link.Conditions)
                {
                    await cond.WriteToJsonAsync(writer);
                }
                await writer.WriteEndArrayAsync();

                await writer.WriteEndObjectAsync();
            }
            await writer.WriteEndArrayAsync();
        }
    }

  

}
