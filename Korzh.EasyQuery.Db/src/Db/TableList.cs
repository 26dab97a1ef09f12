/*
 * Holds an ordered collection of tables with a case-insensitive alias index. The index is rebuilt
 * after every insert, removal, clear and sort. Add rejects a duplicate alias, AddIfNotExists skips
 * it, and the name searches scan the list with TextEq. Subclasses override InsertItem and call the
 * base, so the index stays current for them too.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

namespace Korzh.EasyQuery.Db
{
    public class TableList: Collection<Table>
    {
        protected override void InsertItem(int index, Table item)
        {
            base.InsertItem(index, item);
            InvalidateSearchIndex();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            InvalidateSearchIndex();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            InvalidateSearchIndex();
        }

        /// <summary>
        /// Maps alias to position and is rebuilt fully on each change. When aliases repeat, the
        /// later position wins. A change to a member's Alias after insertion is not seen until the
        /// next rebuild.
        /// </summary>
        private readonly Dictionary<string, int> _aliasSearchIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private void InvalidateSearchIndex()
        {
            _aliasSearchIndex.Clear();
            for (int i = 0; i < Count; i++) {
                _aliasSearchIndex[this[i].Alias] = i;
            }
        }


        public Table FindByAlias(string alias)
        {
            if (_aliasSearchIndex.TryGetValue(alias, out var index)) {
                return this[index];
            }
            return null; 
        }

        /// <summary>
        /// Finds table by a given name regardless of the schema.
        /// </summary>
        /// <param name="name">A name of the table.</param>
        /// <returns></returns>
        public Table FindByName(string name)
        {
            foreach (var table in this)
            {
                if (table.GetTableName().TextEq(name))
                    return table;
            }
            return null;
        }


        public Table FindBySchemaAndName(string schema, string name)
        {
            foreach (var table in this)
            {
                if (table.GetSchemaName().TextEq(schema)
                    && table.GetTableName().TextEq(name))
                    return table;
            }
            return null;
        }

        /// <summary>
        /// Alias is tried before name, so a table whose alias matches hides another whose table
        /// name matches.
        /// </summary>
        public Table Find(string aliasOrName)
        {
            var result = FindByAlias(aliasOrName);
            if (result == null)
                result = FindByName(aliasOrName);
            return result;
        }

        /// <summary>
        /// Example: with "Orders" and "Orders1" present, in any letter case, the result is
        /// "Orders2".
        /// </summary>
        public string GetUniqueAlias(string baseName)
        {
            var alias = baseName;
            var i = 0;

            while (FindByAlias(alias) != null)
            {
                i++;
                alias = baseName + i.ToString();
            }

            return alias;
        }

        /// <summary>
        /// Gets a text listing all table aliases in the collection separated by commas.
        /// </summary>
        /// <returns>String representing the list of aliases.</returns>
        public string GetCommaText()
        {
            var res = new StringBuilder(200);

            foreach (var tbl in this)
            {
                if (tbl != null)
                {
                    if (res.Length > 0)
                        res.Append(',');
                    res.Append(tbl.Alias);
                }
            }

            return res.ToString();
        }

        #region Controlled adding mechanism

        /// <summary>
        /// This hides Collection.Add with new, so calls made through a Collection&lt;Table&gt; or
        /// ICollection reference skip the duplicate check.
        /// </summary>
        public new void Add(Table table) {
            if (FindByAlias(table.Alias) != null)
                throw new TableListException("Table with this Alias ('"+table.Alias+"') already exists");
            base.Add(table);
        }

        public void AddIfNotExists(Table table) {
            if (FindByAlias(table.Alias) == null)
                base.Add(table);
        }

        /// <summary>
        /// Without skipExisting, the first duplicate throws after the earlier tables have already
        /// been added.
        /// </summary>
        public void AddRange(IEnumerable<Table> tables, bool skipExisting = false) {
            foreach (var table in tables) {
                if (skipExisting) AddIfNotExists(table);
                else Add(table);
            }
        }
        #endregion

        /// <summary>
        /// Sorts the tables in the collection alphabetically
        /// </summary>
        public void SortAlphabetically()
        {
            // The sort runs only when the backing Items is a List<Table>; afterwards the positions
            // change, so the index must be rebuilt.
            if (Items is List<Table> list) {
                list.Sort();

                InvalidateSearchIndex();
            }
        }

        /// <summary>
        /// Clear runs the subclass ClearItems, so on a TableStore it also drops the model's links
        /// and the attributes bound to the old tables. Add throws if the source has duplicate
        /// aliases.
        /// </summary>
        public void CopyFrom(TableList tables)
        {
            Clear();
            for (var i = 0; i < tables.Count; i++)
            {
                Add(tables[i]);
            }

            InvalidateSearchIndex();
        }
    }
}
