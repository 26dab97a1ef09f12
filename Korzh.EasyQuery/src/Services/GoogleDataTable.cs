/*
 * Builds a result set in the column-and-row layout of a Google Charts DataTable, where columns
 * carry an id, a label and a type, and rows hold lists of cells with values. GdtResultSet collects
 * its columns first. Each added column maps its system type to a Google type name and receives a
 * dynamic property bag. That bag records the .NET type name and, when the query has a column at
 * the same position, that column's aggregate flag and its base attribute's expression. Once
 * IsDataFillStarted is true, no further columns can be added.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace Korzh.EasyQuery.Services
{
    public class GdtResultSet : IEqResultSet
    {
        private IList<GdtColumn> _columns;
        private IList<GdtRow> _rows;
        private Query _query;
        /// <summary>
        /// A protected flag that gates AddColumn; this class only reads it and never sets it.
        /// </summary>
        protected bool IsDataFillStarted;
        private long _recordCount;

        public IList<GdtColumn> Cols => _columns;
        public IList<GdtRow> Rows => _rows;

        public GdtResultSet(Query query) {
            _query = query;
            _columns = new List<GdtColumn>();
            _rows = new List<GdtRow>();
        }

        public void AddColumn(string columnId, string title, Type columnType) {
            if (IsDataFillStarted) throw new EqResultSetError("Can't add more columns since data filling has already started.");
            // colIndex is the position the new column will take, and it pairs the column with the
            // query column at the same index; for example, with two columns already added it
            // matches _query.Columns[2].
            int colIndex = _columns.Count;

            var col = new GdtColumn(columnId, title, GetGoogleTypeBySystemType(columnType));

            dynamic p = new ExpandoObject();
            // This is the short type name, so int gives "Int32" and int? gives "Nullable`1".
            p.DataType = columnType.Name;

            if (_query != null) {
                Column queryColumn = null;
                EntityAttr entityAttr = null;
                // Result columns beyond the query's column count find no match, so their bag holds
                // only DataType.
                if (_query.Columns.Count > colIndex) {
                    queryColumn = _query.Columns[colIndex];
                    entityAttr = queryColumn.BaseAttr;
                }
                if (queryColumn != null) {
                    p.IsAggregate = queryColumn.IsAggregate;
                }
                // Field is added only when a base attribute was found for the matching query
                // column.
                if (!(p as IDictionary<string, Object>).Keys.Contains("field") && entityAttr != null) {
                    p.Field = entityAttr.Expr;
                }
            }
            col.P = p;
            _columns.Add(col);
        }

        public long RecordCount
        {
            get { return _recordCount; }
            protected set { _recordCount = value; }
        }
        public int ColumnCount => _columns.Count;

        /// <summary>
        /// Nullable and plain forms map alike: int? gives "number", DateTime gives "date", and
        /// TimeSpan gives "timeofday". Any unlisted type, such as string, Guid or byte, falls
        /// through to "string".
        /// </summary>
        protected string GetGoogleTypeBySystemType(Type systemType) {
            if (systemType == typeof(bool) || systemType == typeof(bool?)) return "boolean";

            if (systemType == typeof(DateTime) || systemType == typeof(DateTime?)) return "date";
            if (systemType == typeof(TimeSpan) || systemType == typeof(TimeSpan?)) return "timeofday";

            if (systemType == typeof(decimal) || systemType == typeof(decimal?)
                || systemType == typeof(double) || systemType == typeof(Single) || systemType == typeof(float)
                || systemType == typeof(double?) || systemType == typeof(Single?) || systemType == typeof(float?)
                || systemType == typeof(short) || systemType == typeof(ushort)
                || systemType == typeof(short?) || systemType == typeof(ushort?)
                || systemType == typeof(int) || systemType == typeof(uint)
                || systemType == typeof(int?) || systemType == typeof(uint?)
                || systemType == typeof(long) || systemType == typeof(ulong)
                || systemType == typeof(long?) || systemType == typeof(ulong?)
            ) return "number";

            return "string";
        }

        /// <summary>
        /// Returns true for nonzero minutes or seconds, or for an hour other than 0 or 12. For
        /// example, 12:00 gives false, while 12:30 and 15:00 give true; milliseconds are not
        /// checked, so 00:00:00.500 gives false.
        /// </summary>
        protected bool ContainsTime(DateTime dt) {
            if (dt.Minute > 0 || dt.Second > 0 || (dt.Hour != 0 && dt.Hour != 12)) return true;
            return false;
        }
    }

    public class GdtColumn
    {
        public GdtColumn(string id, string label, string type) {
            Id = id;
            Label = label;
            Type = type;
        }

        public string Id { get; set; }

        public string Label { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// Holds the property bag that AddColumn assigns.
        /// </summary>
        public object P {get; set; }
    }

    public class GdtRow {

        public void AddCell(object value) {
            C.Add(new GdtCell(value));
        }

        /// <summary>
        /// Cells are kept in the order in which AddCell was called.
        /// </summary>
        public IList<GdtCell> C { get; private set; } = new List<GdtCell>();
    }

    public class GdtCell {

        public GdtCell(object val){
            V = val;
        }

        public object V { get; set; }
    }

   
}
