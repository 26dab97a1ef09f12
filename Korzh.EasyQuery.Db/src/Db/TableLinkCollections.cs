using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Korzh.EasyQuery.Db
{
    public class TableLinkList : Collection<TableLink>
    {
        /// <summary>
        /// Without factorDirection, a link matches in either direction; Table1 and Table2 must be
        /// non-null or this throws.
        /// </summary>
        public IEnumerable<TableLink> FindByTables(string alias1, string alias2, bool factorDirection = false) {
            foreach (var link in this) {
                if ((link.Table1.Alias == alias1 && link.Table2.Alias == alias2) ||
                    (!factorDirection && link.Table1.Alias == alias2 && link.Table2.Alias == alias1)) {
                    yield return link;
                }
            }
        }

        public IEnumerable<TableLink> FindByTables(Table table1, Table table2, bool factorDirection = false) {
            foreach (var link in this) {
                if ((link.Table1 == table1 && link.Table2 == table2) ||
                    (!factorDirection && link.Table1 == table2 && link.Table2 == table1)) {
                    yield return link;
                }
            }
        }

        /// <summary>
        /// Finds the link between two tables by the fields used in its conditions
        /// </summary>
        /// <returns>The first found link if it's found or null</returns>
        public TableLink FindForeignKeyLink(Table table1, Table table2, String field1, String field2) {
            // Direction is ignored, but the fields must match Expr1 and Expr2 in that order.
            return FindByTables(table1,table2, false)
                    .FirstOrDefault(l =>  l.Conditions.Any(lc => lc.Expr1 == field1 && lc.Expr2 == field2)) ;
        }      
    }

    /// <summary>
    /// Links store. It's used DbModel as a holder for all the links of current database diagram (aka schema). 
    /// </summary>
    public class TableLinkStore : TableLinkList
    {
        public DbModel Model { get; }

        public TableLinkStore(DbModel dbModel) {
            Model = dbModel;
        }


        /// <summary>
        /// The method for adding a link to link store.
        /// </summary>
        /// <param name="table1AliasOrName">Alias or name of the left table of a link.</param>
        /// <param name="table2AliasOrName">Alias or name of the right table of a link.</param>
        /// <param name="field1">Column name in a left table used in the link.</param>
        /// <param name="field2">Column name in a right table used in the link.</param>
        /// <param name="linkType">Link type (see TableLinkType for more information)</param>        
        /// <returns>Returns a created link instance.</returns>
        /// <exception cref="TableLinkStoreException">Is generated if such link already exists.</exception>
        public TableLink AddLink(string table1AliasOrName, string table2AliasOrName, String field1, String field2, TableLinkType linkType = TableLinkType.Inner) {
            // Name or alias lookup must resolve to a DbTable; other table kinds throw as not
            // found.
            if (! (Model.Tables.Find(table1AliasOrName) is DbTable table1)) {
                throw new InvalidOperationException($"Can't find table {table1AliasOrName}");
            }
            if (!(Model.Tables.Find(table2AliasOrName) is DbTable table2))
            {
                throw new InvalidOperationException($"Can't find table {table2AliasOrName}");
            }    
            return AddLink(table1, table2, field1, field2, linkType);
        }

        /// <summary>
        /// The method for adding a link with explicitly setting the table instances to link.
        /// </summary>
        /// <param name="table1">Left table for link.</param>
        /// <param name="table2">Right table for link.</param>
        /// <param name="field1">Column name in a left table used in the link.</param>
        /// <param name="field2">Column name in a right table used in the link.</param>
        /// <param name="linkType">Link type (see TableLinkType for more information)</param>        
        /// <returns>Returns a created link instance.</returns>
        /// <exception cref="TableLinkStoreException">Is generated if such link already exists.</exception>
        public TableLink AddLink(DbTable table1, DbTable table2, string field1, string field2, TableLinkType linkType = TableLinkType.Inner) {
            // The duplicate check is direction-sensitive, so a B-to-A link can be added while an
            // A-to-B link exists.
            if (this.FirstOrDefault(l => l.Table1 as DbTable == table1 && l.Table2 as DbTable == table2) != null) {
                throw new TableLinkStoreException("The link between such tables already exists");
            }

            // The tables are set before the link joins the store, so registration in their Links
            // happens on Add through SetParent.
            var link = new TableLink {
                Table1 = table1,
                Table2 = table2,
                LinkType = linkType
            };

            var cond = new TableLink.Condition(link)
            {
                Expr1 = field1,
                Expr2 = field2,
                Operator = "="
            };

            link.Conditions.Add(cond);

            Add(link);
            
            return link;
        }

        /// <summary>
        /// Adding a link that is performed via special junction table (e.g. NorthWind's `Orders` table as a junction between `Employees` and `Customers` tables).
        /// </summary>
        /// <param name="table1">One of the tables to link (e.g. "Employees")</param>
        /// <param name="table2">Another table to link (e.g. "Customers")</param>
        /// <param name="junctionTable">The junction table (e.g. "Orders")</param>
        /// <returns>new link object</returns>
        /// <exception cref="TableLinkStoreException">Is generated when such link already exists</exception>
        public TableLink AddJunctionLink(DbTable table1, DbTable table2, DbTable junctionTable) {
            // This uses the same one-direction duplicate check as AddLink, and the link carries no
            // conditions.
            if (this.FirstOrDefault(l => l.Table1 as DbTable == table1 && l.Table2 as DbTable == table2) != null)
            {
                throw new TableLinkStoreException("The link between these 2 tables already exists");
            }
            var link = new TableLink {
                Table1 = table1,
                Table2 = table2,
                JunctionTable = junctionTable,
                LinkType = TableLinkType.Junction
            };
            Add(link);
            return link;
        }

        public bool UpdateLink(String tableName1, String tableName2, TableLinkType linkType) {
            // Only DbTable names are compared, one direction only, and only the first match is
            // changed.
            var link = this.FirstOrDefault(l => (l.Table1 as DbTable)?.Name == tableName1 && (l.Table2 as DbTable)?.Name == tableName2);
            if (link == null)
                return false;
            link.LinkType = linkType;
            return true;
        }

        /// <summary>
        /// The reader must be on the StartArray token; each object becomes a link added to this
        /// store, so the store's existing links are kept.
        /// </summary>
        public async Task ReadFromJsonAsync(JsonReader reader, CancellationToken ct = default) {
            if (reader.TokenType != JsonToken.StartArray)
                throw new BadJsonFormatException(reader.Path);

            while (await reader.ReadAsync(ct).ConfigureAwait(false) && reader.TokenType != JsonToken.EndArray) {
                if (reader.TokenType == JsonToken.StartObject) {
                    TableLink link = new TableLink();

                    while (await reader.ReadAsync(ct).ConfigureAwait(false) && reader.TokenType != JsonToken.EndObject) {
                        if (reader.TokenType == JsonToken.PropertyName) {
                            switch ((string)reader.Value) {
                                case "enabled":
                                    link.IsEnabled = (bool) await reader.ReadAsBooleanAsync(ct).ConfigureAwait(false);
                                    break;
                                case "table1":
                                    // An alias not found in the model gives a null table here, not
                                    // an error; WriteToJsonAsync will later throw on such a link.
                                    link.Table1 = Model.Tables.FindByAlias(await reader.ReadAsStringAsync(ct).ConfigureAwait(false));
                                    break;
                                case "table2":
                                    link.Table2 = Model.Tables.FindByAlias(await reader.ReadAsStringAsync(ct).ConfigureAwait(false));
                                    break;
                                case "jtable":
                                    link.JunctionTable = Model.Tables.FindByAlias(await reader.ReadAsStringAsync(ct).ConfigureAwait(false));
                                    break;
                                case "type":
                                    // The type is stored as the enum's integer value, matching how
                                    // WriteToJsonAsync writes it.
                                    link.LinkType = (TableLinkType) (int) await reader.ReadAsInt32Async(ct).ConfigureAwait(false);
                                    break;
                                case "qf":
                                    link.QuoteFields = (bool) await reader.ReadAsBooleanAsync(ct).ConfigureAwait(false);
                                    break;
                                case "obl":
                                    link.IsObligatory = (bool) await reader.ReadAsBooleanAsync(ct).ConfigureAwait(false);
                                    break;
                                case "condExpr":
                                    link.ConditionExpr = await reader.ReadAsStringAsync(ct).ConfigureAwait(false);
                                    break;
                                case "useHash":
                                    link.UseHash = (bool) await reader.ReadAsBooleanAsync(ct).ConfigureAwait(false);
                                    break;
                                case "conds":
                                    // Advances onto the array token because ReadAsync does not
                                    // step past the property name by itself.
                                    await reader.ReadAsync(ct).ConfigureAwait(false);
                                    if (reader.TokenType != JsonToken.StartArray)
                                        throw new BadJsonFormatException(reader.Path);
                                    while (await reader.ReadAsync(ct).ConfigureAwait(false) && reader.TokenType != JsonToken.EndArray) {
                                        if (reader.TokenType == JsonToken.StartObject) {
                                            var cond = new TableLink.Condition(link);
                                            await cond.ReadFromJsonAsync(reader, ct).ConfigureAwait(false);
                                            link.Conditions.Add(cond);
                                        } else {
                                            throw new BadJsonFormatException(reader.Path);
                                        }
                                    }
                                    break;
                                default:
                                    await reader.SkipAsync(ct).ConfigureAwait(false);
                                    break;
                            }
                        } else {
                            throw new BadJsonFormatException(reader.Path);
                        }
                    }

                    Add(link);
                } else {
                    throw new BadJsonFormatException(reader.Path);
                }
            }
        }

        public async Task WriteToJsonAsync(JsonWriter writer, CancellationToken ct = default) {
            await writer.WriteStartArrayAsync(ct).ConfigureAwait(false);

            foreach (var link in this) {
                // Both tables must be set because they are written by alias.
                if (link.Table1 == null) throw new NullReferenceException("Table1 property cannot be null in a link");
                if (link.Table2 == null) throw new NullReferenceException("Table2 property cannot be null in a link");

                await writer.WriteStartObjectAsync(ct).ConfigureAwait(false);

                // Enabled, qf, obl, condExpr and useHash are written only when they differ from
                // their defaults; the reader leaves absent ones at those defaults.
                if (! link.IsEnabled) {
                    await writer.WritePropertyNameAsync("enabled", ct).ConfigureAwait(false);
                    await writer.WriteValueAsync(false).ConfigureAwait(false);
                }

                await writer.WritePropertyNameAsync("table1", ct).ConfigureAwait(false);
                await writer.WriteValueAsync(link.Table1.Alias, ct).ConfigureAwait(false);

                await writer.WritePropertyNameAsync("table2", ct).ConfigureAwait(false);
                await writer.WriteValueAsync(link.Table2.Alias, ct).ConfigureAwait(false);

                if (link.JunctionTable != null) {
                    await writer.WritePropertyNameAsync("jtable", ct).ConfigureAwait(false);
                    await writer.WriteValueAsync(link.JunctionTable.Alias, ct).ConfigureAwait(false);
                }

                await writer.WritePropertyNameAsync("type", ct).ConfigureAwait(false);
                await writer.WriteValueAsync(link.LinkType, ct).ConfigureAwait(false);

                if (link.QuoteFields) {
                    await writer.WritePropertyNameAsync("qf", ct).ConfigureAwait(false);
                    await writer.WriteValueAsync(link.QuoteFields, ct).ConfigureAwait(false);
                }

                if (link.IsObligatory) {
                    await writer.WritePropertyNameAsync("obl", ct).ConfigureAwait(false);
                    await writer.WriteValueAsync(link.IsObligatory, ct).ConfigureAwait(false);
                }

                if (!String.IsNullOrEmpty(link.ConditionExpr)) {
                    await writer.WritePropertyNameAsync("condExpr", ct).ConfigureAwait(false);
                    await writer.WriteValueAsync(link.ConditionExpr, ct).ConfigureAwait(false);
                }

                if (link.UseHash) {
                    await writer.WritePropertyNameAsync("useHash", ct).ConfigureAwait(false);
                    await writer.WriteValueAsync(link.UseHash, ct).ConfigureAwait(false);
                }

                await writer.WritePropertyNameAsync("conds", ct).ConfigureAwait(false);
                await writer.WriteStartArrayAsync(ct).ConfigureAwait(false);
                foreach (var cond in link.Conditions) {
                    await cond.WriteToJsonAsync(writer, ct).ConfigureAwait(false);
                }
                await writer.WriteEndArrayAsync(ct).ConfigureAwait(false);

                await writer.WriteEndObjectAsync(ct).ConfigureAwait(false);
            }

            await writer.WriteEndArrayAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// The link is detached from its tables before it leaves the list.
        /// </summary>
        protected override void RemoveItem(int index) {
            this[index].ClearParent();
            base.RemoveItem(index);
        }

        protected override void InsertItem(int index, TableLink item) {
            // The item is inserted first so that it is in the store when SetParent registers it
            // with its tables.
            base.InsertItem(index, item);
            item.SetParent(this);
        }

        protected override void ClearItems() {

            // Each link is detached from its tables before the list is emptied.
            foreach (var link in this) {
                link.ClearParent();
            }

            base.ClearItems();
        }

        /// <summary>
        /// Functions for removing all links to specific table from TableLinkStore
        /// </summary>
        /// <param name="table">Table that must be removed from links</param>
        public void RemoveByTable(Table table) {
            // Iterating backwards keeps the remaining indexes valid while items are removed.
            for (int i = Count - 1; i >= 0; i--) {
                var link = this[i];
                if (link.Table1 == table || link.Table2 == table)
                    RemoveAt(i);
            }
        }        

        /// <summary>
        /// The user freendly wrapper for AddRange() method.
        /// </summary>
        /// <param name="links">Collection of links.</param>
        public void AddRange(IEnumerable<TableLink> links) {
            // Each item goes through Add so that InsertItem registers it with its tables.
            foreach (var link in links) {
                Add(link);
            }
        }
    }

    /// <summary>
    /// Exception class thrown by EQ model in case of problems with tables.
    /// </summary>
    public class TableLinkStoreException : Exception {
        public TableLinkStoreException(string message) : base(message)
        { }
    }

    /// <summary>
    ///  Exception class thrown by <see cref="TableList"/> in case of problems with adding or removing tables.
    /// </summary>
    public class TableListException : Exception
    {
        public TableListException(string message) : base(message)
        { }
    }   


}
