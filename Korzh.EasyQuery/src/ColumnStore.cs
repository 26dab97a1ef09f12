/*
 * Keeps a query's column list in step with its query. The Collection overrides route every
 * insertion, removal and clear through the parent Query's change events. The loaders build each
 * column with ParentQuery.CreateColumn and then Add it, so loaded columns go through the same
 * notices. SortedColumnList has its own update counter, but it only tracks nesting and holds back
 * nothing.
 */
using System.Collections;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// The columns of a query (or its "just sorted" columns). Adding or removing a column sets its
    /// Parent, asks the query (ColumnsChanging) and tells it (ColumnsChanged); every change also
    /// resyncs the query's SortedColumns. Between BeginUpdate and EndUpdate the notices wait and
    /// EndUpdate sends one for the whole list.
    /// </summary>
    public class ColumnStore : ColumnList
    {
        /// <summary>
        /// Nesting depth of BeginUpdate calls; notices are held while it is above 0.
        /// </summary>
        private int _updateLevel;
        /// <summary>
        /// Set when a change arrives during an update, so that EndUpdate knows to send its single
        /// Total notice.
        /// </summary>
        private bool _changed;

        public ColumnStore(Query query, bool isJustSorting)
        {
            ParentQuery = query;
            IsJustSorting = isJustSorting;
        }

        public Query ParentQuery { get; private set; }

        public bool IsJustSorting { get; private set; }

        public bool IsUpdating => _updateLevel > 0;

        public void BeginUpdate()
        {
            _updateLevel++;
        }

        public void EndUpdate()
        {
            // Extra EndUpdate calls never push the level below 0.
            if (_updateLevel > 0)
                _updateLevel--;
            // For example, after BeginUpdate twice, three Adds and two EndUpdate calls, the first
            // EndUpdate leaves level 1 and sends nothing; the second sends one Total notice
            // instead of three Addition notices.
            if (_updateLevel == 0 && _changed)
            {
                _changed = false;
                OnColumnsChanged(new ColumnsChangeEventArgs(ChangeType.Total, null, 0, 0));
            }
        }

        protected internal void OnColumnsChanging(ColumnsChangingEventArgs e)
        {
            // During an update the query is not asked at all, so it gets no chance to reject
            // changes made between BeginUpdate and EndUpdate.
            if (!IsUpdating)
                ParentQuery?.OnColumnsChanging(e);
        }

        protected internal void OnColumnsChanged(ColumnsChangeEventArgs e)
        {
            if (IsUpdating)
            {
                _changed = true;
                return;
            }
            if (ParentQuery == null)
                return;
            // The resync runs before the query's notices, so handlers already see a SortedColumns
            // list that matches the columns.
            if (ParentQuery.SyncColSortOrder)
                ParentQuery.ResyncSortingList(false);
            ParentQuery.OnColumnsChanged(e);
            // A sort-order notice follows every column change, even one that did not touch
            // sorting.
            ParentQuery.InnerSortOrderChanged(new SortOrderChangedEventArgs(e.What, e.Column, e.Info));
        }

        protected override void InsertItem(int index, Column item)
        {
            var changing = new ColumnsChangingEventArgs(ChangeType.Addition, item, index, 0);
            OnColumnsChanging(changing);
            // A rejected addition leaves the list untouched and sends no Changed notice.
            if (!changing.Accepted)
                return;
            // A column with no model of its own takes the query's model.
            if (item.Model == null)
                item.Model = ParentQuery?.Model;
            item.Parent = this;
            base.InsertItem(index, item);
            OnColumnsChanged(new ColumnsChangeEventArgs(ChangeType.Addition, item, index, 0));
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            var changing = new ColumnsChangingEventArgs(ChangeType.Removal, item, index, 0);
            OnColumnsChanging(changing);
            if (!changing.Accepted)
                return;
            // Parent is cleared only after the item has left the list.
            base.RemoveItem(index);
            item.Parent = null;
            OnColumnsChanged(new ColumnsChangeEventArgs(ChangeType.Removal, item, index, 0));
        }

        protected override void ClearItems()
        {
            // A clear sends no Changing notice, so it cannot be rejected. Its single Total notice
            // carries no column.
            foreach (var item in this)
                item.Parent = null;
            base.ClearItems();
            OnColumnsChanged(new ColumnsChangeEventArgs(ChangeType.Total, null, 0, 0));
        }

        /// <summary>
        /// Fills the params of each column whose attribute has params.
        /// </summary>
        public void RefreshParams()
        {
            foreach (var col in this)
            {
                var attr = col.GetAttribute();
                if (attr != null && attr.HasParams())
                    attr.AddParamsTo(col.Params);
            }
        }

        /// <summary>
        /// Gives every column the query's current model.
        /// </summary>
        public void UpdateModel()
        {
            foreach (var col in this)
                col.Model = ParentQuery?.Model;
        }

        /// <summary>
        /// The reader is on the columns' element; its Column elements are added.
        /// </summary>
        public void LoadFromXmlReader(XmlReader reader)
        {
            // Child elements other than Column are ignored.
            reader.ReadChildElements(r =>
            {
                if (!r.Name.TextEq("Column")) return;
                // Columns come from the query's factory. ParentQuery is used here without a null
                // check, so loading needs a parent query.
                var col = ParentQuery.CreateColumn();
                col.LoadFromXmlReader(r);
                // Add goes through InsertItem, so each loaded column raises its own notices unless
                // the caller has called BeginUpdate first.
                Add(col);
            });
        }

        public void SaveToXmlWriter(XmlWriter writer, string elementName)
        {
            writer.WriteStartElement(elementName);
            foreach (var col in this)
                col.SaveToXmlWriter(writer);
            writer.WriteEndElement();
        }

        public void LoadFromJsonDict(IEnumerable columns)
        {
            // A null list loads nothing, and entries that aren't JsonDicts are skipped.
            if (columns == null) return;
            foreach (var item in columns)
            {
                var colDict = item as JsonDict;
                if (colDict == null) continue;
                var col = ParentQuery.CreateColumn();
                col.LoadFromJsonDict(colDict);
                Add(col);
            }
        }

        /// <summary>
        /// The reader is on the array's StartArray and is left on its EndArray.
        /// </summary>
        public async Task ReadFromJsonAsync(JsonReader reader)
        {
            // Each token reached inside the loop starts one column, and that column's reader
            // consumes it.
            if (reader.TokenType != JsonToken.StartArray)
                throw new BadJsonFormatException(reader.Path);
            while (await reader.ReadAsync().ConfigureAwait(false) && reader.TokenType != JsonToken.EndArray)
            {
                var col = ParentQuery.CreateColumn();
                await col.ReadFromJsonAsync(reader).ConfigureAwait(false);
                Add(col);
            }
        }

        public async Task WriteToJsonAsync(JsonWriter writer)
        {
            await writer.WriteStartArrayAsync().ConfigureAwait(false);
            foreach (var col in this)
                await col.WriteToJsonAsync(writer).ConfigureAwait(false);
            await writer.WriteEndArrayAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The sorted columns of a query in their sorting order; Query.ResyncSortingList fills it.
    /// </summary>
    public class SortedColumnList : ColumnList
    {
        private int _updateLevel;

        public SortedColumnList(Query query)
        {
            Query = query;
        }

        public Query Query { get; private set; }

        /// <summary>
        /// Nothing in this class checks the flag; it only reports the nesting.
        /// </summary>
        public bool IsUpdating => _updateLevel > 0;

        public void BeginUpdate()
        {
            _updateLevel++;
        }

        public void EndUpdate()
        {
            if (_updateLevel > 0)
                _updateLevel--;
        }
    }
}
