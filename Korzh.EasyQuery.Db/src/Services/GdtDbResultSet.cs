using System;
using Korzh.EasyQuery.Db;
using System.Data;
using System.Collections.Generic;

namespace Korzh.EasyQuery.Services
{
    /// <summary>
    /// Represents a result set made from a query builder instance that is based <see cref="DbQuery"/>.
    /// </summary>
    public class GdtDbResultSet: GdtResultSet
    {
        /// <summary>
        /// Creates a new instance of <see cref="GdtDbResultSet"/> class.
        /// </summary>
        /// <param name="query">Database request object.</param>
        public GdtDbResultSet(DbQuery query): base(query)
        { 
        }

        /// <summary>
        /// Adds a new row to the final result set.
        /// </summary>
        /// <param name="dataReader">The reader object that contains values of the row.</param>
        public void AddRow(IDataReader dataReader)
        {
            // Set before any cell is read, so the flag is already true even if reading a cell
            // throws.
            IsDataFillStarted = true;

            var newRow = new GdtRow();

            // Assumes the reader's columns line up one to one and in order with Cols.
            for (int i = 0; i < Cols.Count; i++)
            {
                object cell_value = dataReader.GetValue(i);
                // Dates become the string "Date(y, m, d[, h, mi, s])" with a zero-based month, so
                // March 5, 2020 gives "Date(2020, 2, 5)".
                if (cell_value is DateTime)
                {
                    var type = Cols[i].Type as string;
                    // if it is 'date' column but contains time, then change to 'datetime' type
                    if (type == "date" && ContainsTime((DateTime)cell_value))
                    {
                        type = "datetime";
                        Cols[i].Type = type;
                    }
                    DateTime dtvalue = (DateTime)cell_value;
                    string value = null;

                    if (type == "datetime") //with time
                        value = string.Format("{0}, {1}, {2}, {3}, {4}, {5}", dtvalue.Year, dtvalue.Month - 1, dtvalue.Day,
                            dtvalue.Hour, dtvalue.Minute, dtvalue.Second);
                    else //without time
                        value = string.Format("{0}, {1}, {2}", dtvalue.Year, dtvalue.Month - 1, dtvalue.Day);

                    cell_value = "Date(" + value + ")";
                }
                else if (Cols[i].Type == "timeofday" && !(cell_value is DBNull))
                {
                    // A "timeofday" column must hold TimeSpan values, or this cast throws;
                    // 1:02:03.004 becomes [1, 2, 3, 4].
                    TimeSpan t = (TimeSpan)cell_value;
                    cell_value = new List<int>
                    {
                        t.Hours,
                        t.Minutes,
                        t.Seconds,
                        t.Milliseconds
                    };
                }

                newRow.AddCell(cell_value);
            }

            Rows.Add(newRow);

            RecordCount++;
        }
    }
}
