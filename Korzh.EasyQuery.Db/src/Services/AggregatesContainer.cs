/*
 * Writes group footer rows and grand-total rows while a result set is streamed. ProcessRowAsync is
 * called once per data row, in order, and a final time with null. It remembers the previous row,
 * finds the outermost group whose values changed, and writes total rows from the deepest level up
 * to that one. Totals come from precomputed AggrLevelData looked up with AggrKeyBuilder keys. Rows
 * must arrive sorted by the grouping columns, because a group is closed as soon as its values
 * differ from the previous row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EasyData;
using EasyData.Aggregation;
using EasyData.Export;

namespace Korzh.EasyQuery.Services
{
    public class AggregatesContainer
    {
        /// <summary>
        /// Id of the COUNT(*) column added by the builder; BuildTotalRow reads each group's record
        /// count under this id.
        /// </summary>
        public static string RecCountColumnId = "GRPRECCNT";

        /// <summary>
        /// Indexed by level: slot 0 holds grand totals, and slot n holds totals keyed by the
        /// columns of group n-1.
        /// </summary>
        private readonly AggrLevelData[] _levels;

        private readonly List<DataGroup> _groups;

        private readonly Dictionary<string, int> _colIdIndex;

        private readonly AggregationSettings _aggrSettings;

        private readonly IReadOnlyList<EasyDataCol> _dataCols;

        private readonly AggrKeyBuilder _aggrKeyBuilder;

        /// <summary>
        /// The last data row seen. Total rows copy their group values from it, and it stays null
        /// until the first row arrives.
        /// </summary>
        private EasyDataRow _prevRow;

        public AggregatesContainer(
            Query query, 
            IReadOnlyList<EasyDataCol> dataCols,
            AggregationSettings aggrSettings, 
            AggrLevelData[] levels)
        {
            _dataCols = dataCols;
            _colIdIndex = dataCols.ToDictionary(col => col.Id, col => col.Index);
            _aggrSettings = aggrSettings;
            _levels = levels;

            // preparing structures for handling aggregation data
            _groups = _aggrSettings.GetGroups();

            _aggrKeyBuilder = new AggrKeyBuilder(_aggrSettings, _groups, _colIdIndex);
        }

        public async Task ProcessRowAsync(EasyDataRow row, WriteRowFunc writeRowFunc, CancellationToken ct)
        {
            // if no group aggregates no need to process the data
            if (!_aggrSettings.HasAggregationData)
            {
                return;
            }

            int level;
            // A null row marks the end of data. Every group is closed from deepest to outermost,
            // then grand totals are written if requested. If no rows were seen, nothing is
            // written.
            if (row == null)
            {
                // last row; write all rest daggregated data
                if (_prevRow != null)
                {
                    level = _groups.Count;
                    while (level >= 1)
                    {
                        var (rowTotals, extraData) = BuildTotalRow(level);
                        await writeRowFunc(rowTotals, extraData, ct);
                        level--;
                    }

                    if (_aggrSettings.HasGrandTotals && _aggrSettings.HasAggregates)
                    {
                        var (rowGrandTotals, extraData) = BuildTotalRow(0);
                        await writeRowFunc(rowGrandTotals, extraData, ct);
                    }
                }

                return;
            }

            if (_prevRow != null)
            {
                // define level
                level = -1;
                // Scans levels outermost first and stops at the first differing column. With
                // groups [Country],[City], a Country change gives level 1, so both the City and
                // Country footers are written.
                for (var i = 1; i <= _groups.Count; i++)
                {
                    foreach (var groupParamColId in _groups[i - 1].Columns)
                    {
                        var colId = _colIdIndex[groupParamColId];
                        var value1 = _prevRow[colId];
                        var value2 = row[colId];
                        if (CompareValues(value1, value2)) continue;
                        level = i;
                        break;
                    }

                    if (level != -1) break;
                }

                // Level stays -1 when every grouping value matches, so no footer is written before
                // this row.
                if (level > -1)
                {
                    // write agrregated rows from deep to level
                    for (var lvl = _groups.Count; lvl >= level; lvl--)
                    {
                        var (rowTotals, extraData) = BuildTotalRow(lvl);
                        await writeRowFunc(rowTotals, extraData, ct);
                    }
                }
            }

            _prevRow = row;
        }


        /// <summary>
        /// Strings compare ignoring case unless CaseSensitiveGroups is set, mirroring the
        /// lower-casing in AggrKeyBuilder. Other values use object.Equals.
        /// </summary>
        protected virtual bool CompareValues(object value1, object value2)
        {
            if (value1 is string && value2 is string && !_aggrSettings.CaseSensitiveGroups)
            {
                return string.Compare(value1.ToString(), value2.ToString(), StringComparison.InvariantCultureIgnoreCase) == 0;
            }

            return Equals(value1, value2);
        }


        private (EasyDataRow, Dictionary<string, object>) BuildTotalRow(int level)
        {
            // Starts with an all-null row sized to the data columns, then fills only this level's
            // group columns and the aggregate columns.
            var row = new EasyDataRow(new object[_dataCols.Count]);
            var groupParamIndex = -1;
            if (level > 0)
            {
                foreach (var colId in _groups[level - 1].Columns)
                {
                    groupParamIndex = _colIdIndex[colId];
                    row[groupParamIndex] = _prevRow[groupParamIndex];
                }
            }

            // The key is built from this partial row, so it carries the same normalized group
            // values as the keys built from the aggregate query rows.
            var aggrKey = _aggrKeyBuilder.BuildKey(row, level);
            var requiredColumns = _aggrSettings.Aggregates.Select(c => c.ColId).ToArray();
            if (_levels[level].TryGetValue(aggrKey, out var valueByCol))
            {
                foreach (var colId in requiredColumns)
                {
                    var index = _colIdIndex[colId];
                    row[index] = valueByCol[colId];
                }
            }
            else
            {
                foreach (var colId in requiredColumns)
                {
                    var index = _colIdIndex[colId];
                    row[index] = "#ERR";
                }
            }

            var additional = new Dictionary<string, object>();

            if (_aggrSettings.HasRecordCount)
            {
                // valueByCol is only assigned when the lookup above succeeds, so a missing key
                // gives "#ERR" as the count.
                var count = valueByCol != null ? valueByCol[RecCountColumnId] : (object)"#ERR";
                additional["GroupCount"] = count;
                // The count is appended to the last group column's value, e.g. "Paris (12)", only
                // when that column has no footer template. For level 0, groupParamIndex stays -1,
                // so nothing is appended.
                if (groupParamIndex != -1 && string.IsNullOrEmpty(_dataCols[groupParamIndex].GroupFooterColumnTemplate))
                {
                    row[groupParamIndex] = row[groupParamIndex] + $" ({count})";
                }
            }

            return (row, additional);
        }
    }
}
