/*
 * Wraps an IDataReader as an EasyData result set. The constructor reads the schema once and
 * matches each reader column by position to the enabled, visible query columns. For each one it
 * picks a data type and display format, then adds the column unless BeforeAddColumn rejects it.
 * Rows are a lazy sequence read from the reader on enumeration, converted in CreateRow and
 * filtered by BeforeAddRow. Disposing the set disposes the reader.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Korzh.EasyQuery.Db;
using EasyData;

namespace Korzh.EasyQuery.Services
{
    public class EasyDbResultSet : EasyResultSet, IDbResultSet
    {
        protected IDataReader DataReader;

        /// <summary>
        /// Nothing assigns this array here; while it is null no data type is treated as delicate.
        /// </summary>
        private static DataType[] delicateDataTypes;

        private bool _disposed;

        public EasyDbResultSet(DbQuery query, IDataReader dataReader = null, ResultSetOptions options = null) : base(query, options)
        {
            DataReader = dataReader;

            // Without a reader, no columns are added and Rows keeps whatever the base class set.
            if (dataReader == null) return;

            // Get the table definition from the datareader
            var schemaTable = dataReader.GetSchemaTable();

            // add columns. We need to do that as soon as is possible - even before we fetch the first data row
            // especially this is important for export data scenario
            var queryCols = Query.Columns.Where(col => col.IsEnabled && !col.IsHidden).ToList();

            // Reader columns are matched to query columns by position i, so the reader's column
            // order must follow the order of the visible query columns.
            for (var i = 0; i < schemaTable.Rows.Count; i++)
            {
                var schemaRow = schemaTable.Rows[i];

                var label = (string)schemaRow[SchemaTableColumn.ColumnName];
                // The row-number column is skipped but i still advances, so later columns keep
                // their reader ordinal.
                if (Options != null && label == Options.RowNumberColumnName)
                    continue;

                // Define our own type without using the "provided" IDataReader type
                var fieldSysType = (Type)schemaRow[SchemaTableColumn.DataType];

                var hide = false;
                QueryColumn queryCol = null;
                if (queryCols.Count > i)
                {
                    queryCol = queryCols[i];
                    if (queryCol != null && queryCol.IsHidden)
                    {
                        hide = true;
                    }
                }

                if (hide) continue;

                var colId = queryCol?.Id ?? Utils.GenerateId("rcol");
                var dataType = DataUtils.GetDataTypeBySystemType(fieldSysType);
                string format = queryCol?.DisplayFormat ?? "";

                string attrId = null;

                if (queryCol != null)
                {
                    // The query column's declared type wins when it is known and in the same type
                    // group as the reader's type. Otherwise the type derived from the reader's
                    // system type is kept.
                    var knownDataType = Utils.HasTheSameTypeGroup(queryCol.DataType, dataType); // the same group of data type
                    if (queryCol.DataType != DataType.Unknown && knownDataType)
                    {
                        dataType = queryCol.DataType; // use dataType that defines by  know attributes
                    }

                    // sometimes we need to cast bits to booleans and the same points
                    if (delicateDataTypes != null && delicateDataTypes.Contains(queryCol.DataType) && !knownDataType)
                    {
                        dataType = queryCol.DataType; 
                    }
                }

                if (queryCol?.BaseAttr != null)
                {
                    attrId = queryCol.BaseAttr.Id;
                    // The attribute's format applies only when the column has none and the final
                    // data type equals the attribute's. Failing that, the model's default format
                    // for the type is used, or an empty string.
                    if (string.IsNullOrEmpty(format) && dataType == queryCol.BaseAttr.DataType)
                    {
                        format = queryCol.BaseAttr.DisplayFormat;
                    }
                }

                if (string.IsNullOrEmpty(format))
                {
                    format = Query.Model.DisplayFormats.GetDefault(dataType)?.Format ?? "";
                }

                // Index is the reader ordinal, so it stays correct even after earlier columns were
                // skipped.
                var col = CreateColumn(
                    new EasyDataColDesc {
                        Id = colId,
                        AttrId = attrId,
                        Label = label,
                        DisplayFormat = format,
                        DataType = dataType,
                        Index = i,
                        IsAggr = queryCol is {IsAggregate: true},
                        GroupFooterColumnTemplate = queryCol?.GroupFooterColumnTemplate
                    }
                );

                var eventResult = Options?.BeforeAddColumn?.Invoke(col);
                if (eventResult == null || eventResult.Value)
                {
                    AddColumn(col);
                };
            }

            Options?.AfterColumnsAdded?.Invoke(this);

            IsDataFillStarted = true;
            // InitRows is an iterator, so nothing is read from the reader until Rows is
            // enumerated.
            Rows = InitRows();
        }

        private IEnumerable<EasyDataRow> InitRows()
        {
            while (DataReader.Read())
            {
                var row = CreateRow(DataReader);
                var result = Options?.BeforeAddRow?.Invoke(row, Cols);
                if (result != null && !result.Value)
                {
                    continue;
                }
                yield return row;
            }
        }

        private bool IsAllowedType(Type type)
        {
            // Array-typed fields, such as byte[], become empty strings in CreateRow.
            if (type.IsArray)
                return false;
            return true;
        }

        public virtual EasyDataRow CreateRow(IDataReader dataReader)
        {
            var rowData = new EasyDataRow();

            // Loops over the smaller of FieldCount and Columns.Count; row values line up with
            // Columns, not with reader ordinals.
            for (var i = 0; i < Math.Min(dataReader.FieldCount, Columns.Count); i++)
            {
                // Each column reads the reader field at its own Index, so skipped fields are not read.
                var col = Columns[i];
                var ind = col.Index;
                var fieldSysType = dataReader.GetFieldType(ind);
                if (IsAllowedType(fieldSysType))
                {
                    var dataValue = dataReader.GetValue(ind);
                    // Currency stored as text is parsed with the invariant culture, so "12.50"
                    // becomes 12.50m. If parsing fails, the string is kept.
                    if (fieldSysType == typeof(string) && col.DataType == DataType.Currency)
                    {                        
                        try {
                            dataValue = Decimal.Parse(dataValue.ToString(), CultureInfo.InvariantCulture);
                        }
                        catch (Exception) { }
                    }
                    if ((Options != null) && (Options.UseTimezoneOffset)) {
                        if (col.DataType == DataType.DateTime || col.DataType == DataType.Time)
                        {
                            if (dataValue is DateTime time) {
                                // Values are shifted by minus Query.TimezoneOffset minutes, so an
                                // offset of 120 turns 14:00 into 12:00.
                                dataValue = time.AddMinutes(-Query.TimezoneOffset);
                            } else if (dataValue is DateTimeOffset offset) {
                                dataValue = offset.AddMinutes(-Query.TimezoneOffset);
                            }
                        }
                    }
                    rowData.Add(dataValue);
                }
                else
                {
                    rowData.Add("");
                }
            }

            // Pads with empty strings when there are more columns than reader fields, so every row
            // has one value per column.
            for (var i = dataReader.FieldCount; i < Columns.Count; i++)
            {
                rowData.Add("");
            }

            return rowData;
        }

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // The _disposed flag ensures the reader is disposed at most once, and only through
                // an explicit Dispose call.
                if (disposing) DataReader?.Dispose();
                _disposed = true;
            }
        }
    }
}
