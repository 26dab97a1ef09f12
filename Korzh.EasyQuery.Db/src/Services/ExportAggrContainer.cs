/*
 * Adds group header, subtotal and grand total rows around an export stream that arrives one data
 * row at a time. ProcessRowAsync compares each row with a copy of the previous one. It writes
 * subtotals that close every group from the innermost level out to the outermost changed one, then
 * headers that open the new groups, and only then adds the row to each level's running aggregates.
 * Groups are found only as changes between consecutive rows, so rows with equal group values must
 * arrive together. A null row ends the data and flushes the open subtotals and the grand total
 * through the same WriteRowFunc.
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
    public class ExportAggrContainer
    {
        /// <summary>
        /// Copy of the last processed row, null until the first row arrives; it drives change
        /// detection and supplies the subtotal labels, and while it is null the end of data writes
        /// no totals.
        /// </summary>
        private EasyDataRow _prevRow;

        /// <summary>
        /// One accumulator per group, with index 0 the outermost; each is reset when its subtotal
        /// row is built.
        /// </summary>
        private readonly ExportAggrLevelData[]          _levels;
        private readonly ExportAggrLevelData            _grandLevel;
        private readonly List<DataGroup>                _groups;
        private readonly Dictionary<string, int>        _colIdIndex;
        private readonly IReadOnlyList<EasyDataCol>     _dataCols;
        private readonly AggregationSettings            _aggrSettings;
        private readonly IDataExportSettings            _settings;
        
        public ExportAggrContainer(Query query, IReadOnlyList<EasyDataCol> dataCols, IDataExportSettings settings)
        {
            _dataCols   = dataCols;
            _colIdIndex = new Dictionary<string, int>();
            for (int i = 0; i < dataCols.Count; i++)
            {
                _colIdIndex[dataCols[i].Id] = i;
            }
            
            _settings     = settings;
            _aggrSettings = _settings.Aggregation;
            _groups       = _aggrSettings.Groups;
            
            // Groups with no columns are removed from the settings' own list, walking backwards so
            // RemoveAt does not shift the indexes still to be visited.
            for (int gi = _groups.Count - 1; gi >= 0; gi--)
            {
                if (_groups[gi].Columns.Count == 0) _groups.RemoveAt(gi);
            }

            _levels = new ExportAggrLevelData[_aggrSettings.Groups.Count];
            _grandLevel = new ExportAggrLevelData();

            if (_groups.Count > 0)
            {
                for (int gi = 0; gi < _groups.Count; gi++)
                {
                    _levels[gi] = new ExportAggrLevelData();
                    InitLevel(_levels[gi]);
                }
            }
            
            InitLevel(_grandLevel);
        }

        /// <summary>
        /// Seeds each aggregate column with null, so later ContainsKey checks succeed and the first
        /// row sees no previous value; a repeated column id makes Dictionary.Add throw.
        /// </summary>
        private void InitLevel(ExportAggrLevelData level)
        {
            foreach (var aggr in _aggrSettings.Aggregates)
            {
                var col = _dataCols[_colIdIndex[aggr.ColId]];
                level.Values.Add(aggr.ColId, null); 
            }
        }

        public async Task ProcessRowAsync(EasyDataRow row, WriteRowFunc writeRowFunc, CancellationToken ct)
        {
            if (!_aggrSettings.HasAggregationData)
                return;

            // A null row marks the end of the data: subtotals are written from the innermost level
            // down to 0, then the grand total if it is enabled.
            if (row == null)
            {
                if (_prevRow != null)
                {
                    var level = _groups.Count - 1;
                    while (level >= 0)
                    {
                        var (newRow, info) = BuildSubTotalRow(level);
                        await writeRowFunc.Invoke(newRow, info, ct);
                        level--;
                    }

                    if (_aggrSettings.HasGrandTotals && _aggrSettings.HasAggregates)
                    {
                        var (newRow, info) = BuildGrandTotalRow();
                        await writeRowFunc.Invoke(newRow, info, ct);
                    }
                }

                return;
            }

            // On the first row every group opens, so headers are written from the outermost level
            // inward.
            if (_prevRow == null)
            {
                var level = 0;
                while (level < _groups.Count)
                {
                    var newRow = BuildHeaderRow(row, level);
                    await writeRowFunc.Invoke(newRow, null, ct);
                    level++;
                }
            }
            else
            {
                // Finds the outermost level with a changed column: for groups [Country] and
                // [City], a change of city alone gives level 1, while a change of country gives
                // level 0 even if the city is equal.
                var level = -1;
                for (int gi = 0; gi < _groups.Count; gi++)
                {
                    foreach (var colId in _groups[gi].Columns)
                    {
                        var i = _colIdIndex[colId];
                        var value1 = _prevRow[i];
                        var value2 = row[i];
                        if (!CompareValues(value1, value2))
                        {
                            level = gi;
                            break;
                        }
                    }

                    if (level != -1) break;
                }

                // With level 0 and two groups this writes the City subtotal, the Country subtotal,
                // the Country header and then the City header.
                if (level > -1)
                {
                    var subL = _groups.Count - 1;
                    while (subL >= level)
                    {
                        var (newRow, info) = BuildSubTotalRow(subL);
                        await writeRowFunc.Invoke(newRow, info, ct);
                        subL--;
                    }

                    subL = level;
                    while (subL < _groups.Count)
                    {
                        var newRow = BuildHeaderRow(row, subL);
                        await writeRowFunc.Invoke(newRow, null, ct);
                        subL++;
                    }
                }
            }

            // Aggregates are updated only after the subtotals were built, so the finished groups
            // exclude this row and the new groups start with it.
            CalculateAggrs(row);
            // The copy is taken before ClearRow blanks the group columns, so the next comparison
            // and the subtotal labels still see the original values.
            _prevRow = CloneRow(row);

            ClearRow(row);
        }

        /// <summary>
        /// Unless CaseSensitiveGroups is set, two strings match ignoring case; other pairs use
        /// object.Equals, so two nulls match while a boxed int 1 and a long 1 do not.
        /// </summary>
        protected virtual bool CompareValues(object value1, object value2)
        {
            if (value1 is string s1 && value2 is string s2)
            {
                if (!_aggrSettings.CaseSensitiveGroups)
                {
                    return String.Compare(value1.ToString(), value2.ToString(), StringComparison.InvariantCultureIgnoreCase) == 0;
                }
            }

            return Equals(value1, value2);
        }

        /// <summary>
        /// Builds a group's closing row from _prevRow, which still holds that group's last row,
        /// then resets the level's values to null and its count to zero for the next group.
        /// </summary>
        private (EasyDataRow Row, Dictionary<string, object> AdditionalInfo) BuildSubTotalRow(int level)
        {
            var row = new EasyDataRow(new object[_dataCols.Count]);
            int firstGroupColIndex = -1;
            // The loop leaves the index of the group's last listed column, which gets the label,
            // so a city Paris becomes "Paris Total".
            foreach(var colId in _groups[level].Columns)
            {
                firstGroupColIndex = _colIdIndex[colId];
                row[firstGroupColIndex] = _prevRow[firstGroupColIndex];
            }
            if (firstGroupColIndex >= 0)
            {
                row[firstGroupColIndex] = row[firstGroupColIndex]?.ToString() + " Total";
            }

            var aggrValues = _levels[level].Values;
            foreach (var aggr in _aggrSettings.Aggregates)
            {
                if (aggrValues.ContainsKey(aggr.ColId))
                {
                    var i = _colIdIndex[aggr.ColId];
                    var val = aggrValues[aggr.ColId];
                    row[i] = val;
                    // AVG keeps a running sum, which is divided here by the level's row count: a
                    // sum of 30 over 4 rows shows 7.5.
                    if (aggr.FuncId == "AVG")
                    {
                        row[i] = Convert.ToDecimal(val) / _levels[level].Count;
                    }

                    aggrValues[aggr.ColId] = null;
                }
            }

            var subtotalData = new Dictionary<string, object>();
            // GroupCount goes to the writer in the additional info; without a footer template on
            // that column, the count is also appended, as in "Paris Total (3)".
            if (_aggrSettings.HasRecordCount)
            {
                var count = _levels[level].Count;
                subtotalData["GroupCount"] = count;
                
                if (firstGroupColIndex >= 0 && string.IsNullOrEmpty(_dataCols[firstGroupColIndex].GroupFooterColumnTemplate))
                {
                    row[firstGroupColIndex] = row[firstGroupColIndex].ToString() + " (" + count + ")" ;
                }
            }

            _levels[level].Count = 0;

            return (row, subtotalData);
        }

        /// <summary>
        /// Builds the final row from the grand level, with "Total" in the first column of the
        /// outermost group (or in column 0 when there are no groups) and each aggregate in its own
        /// column.
        /// </summary>
        private (EasyDataRow Row, Dictionary<string, object> AdditionalInfo) BuildGrandTotalRow()
        {
            var mergedData = new EasyDataRow(new object[_dataCols.Count]);
            var firstGroupColIndex = -1;
            int tempIndex = 0;
            if (_groups.Count > 0)
            {
                var grpColIndexes = _groups[0].Columns;
                firstGroupColIndex = _colIdIndex[grpColIndexes[0]];
                tempIndex = firstGroupColIndex;
            }

            mergedData[tempIndex] = "Total";

            var aggrKeys = _aggrSettings.Aggregates.Select(c => c.ColId).ToArray();
            var gValues = _grandLevel.Values;
            foreach (var aggrName in aggrKeys)
            {
                if (gValues.ContainsKey(aggrName))
                {
                    var i = _colIdIndex[aggrName];
                    // AVG columns hold a running sum, so they are divided by the row count as in
                    // subtotals.
                    mergedData[i] = gValues[aggrName];
                    if (_aggrSettings.Aggregates.First(a => a.ColId == aggrName).FuncId == "AVG")
                    {
                        mergedData[i] = Convert.ToDecimal(gValues[aggrName]) / _grandLevel.Count;
                    }
                    gValues[aggrName] = 0;
                }
            }

            var subtotalData = new Dictionary<string, object>();
            if (_aggrSettings.HasRecordCount)
            {
                var count = _grandLevel.Count;
                subtotalData["GroupCount"] = count;

                if (firstGroupColIndex >= 0 && string.IsNullOrEmpty(_dataCols[firstGroupColIndex].GroupFooterColumnTemplate))
                {
                    mergedData[firstGroupColIndex] = mergedData[firstGroupColIndex].ToString() + $" ({count})";
                }
            }

            return (mergedData, subtotalData);
        }

        /// <summary>
        /// Only this level's group columns are copied from the current row; all other cells stay
        /// null.
        /// </summary>
        private EasyDataRow BuildHeaderRow(EasyDataRow row, int level)
        {
            var newRow = new EasyDataRow(new object[_dataCols.Count]);
                foreach (var colId in _groups[level].Columns)
                {
                    var i = _colIdIndex[colId];
                    newRow[i] = row[i];
                }
            return newRow;
        }

        protected virtual void CalculateAggrs(EasyDataRow row)
        {
            void CalculateLevel(ExportAggrLevelData level)
            {
                // Count is raised before the aggregates are updated, so a Count of 1 below means
                // this is the level's first row since its last reset.
                level.Count++;
                foreach (var aggr in _aggrSettings.Aggregates)
                {
                    var col = _dataCols[_colIdIndex[aggr.ColId]];
                    var val = row[_colIdIndex[aggr.ColId]];
                    var prevVal = level.Values[aggr.ColId];
                    switch (aggr.FuncId)
                    {
                        case "SUM":
                        case "AVG":
                            // Null and DBNull add zero; other values go through Convert.ToDecimal,
                            // which throws for non-numeric data, and the sum is kept as a decimal.
                            var valDec     = val != null && !(val is DBNull) ? Convert.ToDecimal(val) : decimal.Zero;
                            var prevValDec = prevVal != null ? Convert.ToDecimal(prevVal) : decimal.Zero;
                            prevValDec += valDec;
                            level.Values[aggr.ColId] = prevValDec;
                            break;

                        // Both add one for each row, whatever the value, null included.
                        case "COUNT":
                        case "CNTDST":
                            var prevCounter = prevVal != null ? Convert.ToDecimal(prevVal) : decimal.Zero;
                            prevCounter++;
                            level.Values[aggr.ColId] = prevCounter;
                            break;

                        case "MIN":
                            // Values that are not IComparable, null among them, are skipped by
                            // continuing to the next aggregate.
                            if (!(val is IComparable valMin))
                                continue;
                            var prevValMin = prevVal as IComparable;
                            // The first row of a level, or a level whose minimum is still null,
                            // takes the value outright; later rows replace it only when they are
                            // smaller.
                            if (level.Count <= 1 || prevValMin == null || valMin.CompareTo(prevValMin) < 0)
                                level.Values[aggr.ColId] = valMin;
                            break;

                        case "MAX":
                            if (val is IComparable valMax)
                            {
                                var prevValMax = prevVal as IComparable;
                                if (level.Count <= 1 || valMax.CompareTo(prevValMax) > 0)
                                    level.Values[aggr.ColId] = valMax;
                            }

                            break;
                    }
                }
            }

            CalculateLevel(_grandLevel);
            foreach (var levelData in _levels)
                CalculateLevel(levelData);
        }

        /// <summary>
        /// Blanks the group columns of the caller's row in place, after the aggregates and the
        /// clone have read them.
        /// </summary>
        private void ClearRow(EasyDataRow row)
        {
            foreach (var grp in _groups)
            {
                foreach (var colId in grp.Columns)
                {
                    var i = _colIdIndex[colId];
                    row[i] = null;
                }
            }
        }

        /// <summary>
        /// Shallow copy into a new array, so later changes to the caller's row, such as ClearRow,
        /// do not reach _prevRow.
        /// </summary>
        private EasyDataRow CloneRow(EasyDataRow row)
        {
            var newRow = new EasyDataRow(new object[row.Count]);
            for (var i = 0; i < row.Count; i++)
            {
                newRow[i] = row[i];
            }

            return newRow;
        }

        /// <summary>
        /// Returns a composite format string: "{0:N}" with group separators and the culture's
        /// default decimals for currency and float, "{0:N0}" with no decimals for the integer
        /// types, and null for any other type.
        /// </summary>
        protected virtual string GetDefaultDisplayFormat(EasyDataCol col)
        {
            var dataType = col.DataType;

            if (dataType == DataType.Currency || dataType == DataType.Float)
                return "{0:N}";

            if (dataType == DataType.Int32 || dataType == DataType.Int64 || dataType == DataType.Byte || dataType == DataType.Word)
                return "{0:N0}";

            return null;
        }
    }
}
