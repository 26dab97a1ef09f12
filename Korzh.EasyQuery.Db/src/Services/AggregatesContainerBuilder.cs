/*
 * Precomputes group and grand-total aggregates by running extra queries. BuildAsync copies the
 * current query into an auxiliary manager and turns the configured aggregate columns into
 * aggregate-function columns. It hides plain field columns and optionally adds a COUNT(*) column.
 * It then fetches data for grand totals and for each group level, with only that group's columns
 * visible. Each result becomes an AggrLevelData keyed by group values, and the array of levels
 * goes to a new AggregatesContainer used while streaming the main data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Korzh.EasyQuery.Db;
using EasyData;
using EasyData.Aggregation;
using Microsoft.Extensions.DependencyInjection;


namespace Korzh.EasyQuery.Services
{
    public class AggregatesContainerBuilder : IAggregatesContainerBuilder
    {
        private readonly EasyQueryManager _manager;

        private readonly IReadOnlyList<EasyDataCol> _dataCols;

        private readonly AggregationSettings _aggrSettings;

        private readonly List<DataGroup> _groups;

        private readonly Dictionary<string, int> _colIdIndex;

        private readonly AggrKeyBuilder _aggrKeyBuilder;

        /// <summary>
        /// Taken from the manager options. When it is null, GetAuxManager falls back to the
        /// resolver registered in the service provider and keeps its GetManager for later calls.
        /// </summary>
        private ManagerResolverFunc _managerResolver;

        public AggregatesContainerBuilder(
            EasyQueryManager manager,
            IReadOnlyList<EasyDataCol> dataCols, 
            AggregationSettings aggrSettings)
        {
            _manager = manager;
            _dataCols = dataCols;
            _aggrSettings = aggrSettings;
            _colIdIndex = dataCols.ToDictionary(col => col.Id, col => col.Index);

            // preparing structures for handling aggregation data
            _groups = _aggrSettings.GetGroups();
            _aggrKeyBuilder = new AggrKeyBuilder(_aggrSettings, _groups, _colIdIndex);

            _managerResolver = manager.Options.ManagerResolver;
        }

        public virtual async Task<AggregatesContainer> BuildAsync(CancellationToken ct)
        {
            // The auxiliary manager is disposed when BuildAsync ends, so every fetch must complete
            // inside this method.
            using var manager = GetAuxManager();

            // hackish way to copy query using save/load to json string
            manager.Query.LoadFromJsonString(_manager.Query.SaveToJsonString());
            // The suffix gives the copy an id distinct from the main query's.
            manager.Query.Id += "~aggregates";

            var aggrColIds = _aggrSettings.Aggregates.ToDictionary(c => c.ColId, c => c.FuncId);
            foreach (var col in manager.Query.Columns.Where(col => aggrColIds.Keys.Contains(col.Id)))
            { 
                // mark all aggregated columns as aggregate columns
                col.ExprType = ExprType.AggrFunc;

                // update aggr function according to the Export Aggregation Settings
                ((AggrFuncExpr)col.Expr).Function = manager.Model.AggrFunctions.FindById(aggrColIds[col.Id]);
            }

            // Only enabled field columns that are not sort-only are affected. Hiding all of them
            // first leaves just the aggregate columns visible for the grand-total fetch.
            var queryCols = manager.Query.Columns
                .Where(col => col.IsEnabled && !col.IsJustSorting && col.ExprType == ExprType.Field)
                .ToList();

            foreach (var col in queryCols)
            {
                col.IsHidden = true;
            }

            if (_aggrSettings.HasRecordCount)
            {
                // The cast requires the copied query to be a DbQuery. The new column gets
                // RecCountColumnId so BuildLevelData and AggregatesContainer can find the count.
                var nativeQuery = (DbQuery)manager.Query;
                var columnDescriptor = (IColumnDescriptor)new CustomSqlColumnDescriptor("COUNT(*)");
                var recCountCol = nativeQuery.CreateColumn(ref columnDescriptor);
                recCountCol.Id = AggregatesContainer.RecCountColumnId;
                nativeQuery.Columns.Add(recCountCol);
            }

            // One slot per group plus slot 0 for grand totals; slot 0 stays null when grand totals
            // are off.
            var levels = new AggrLevelData[_aggrSettings.Groups.Count + 1];
                
            if (_aggrSettings.HasGrandTotals)
            {
                // calculates grand totals aggregates for export
                using var data = await manager.FetchDataAsync(ct);
                levels[0] = BuildLevelData(0, data);
            }

            var groups = _aggrSettings.GetGroups();
            for (int level = 1; level <= groups.Count; level++)
            {
                var group = groups[level - 1];
                foreach (var col in queryCols)
                {
                    // Only columns belonging to the current group are shown for this level's
                    // fetch.
                    col.IsHidden = !group.Columns.Contains(col.Id);

                    using var data = await manager.FetchDataAsync(ct);
                    levels[level] = BuildLevelData(level, data);
                }
            }

            return new AggregatesContainer(_manager.Query, _dataCols, _aggrSettings, levels);
        }

        protected virtual EasyQueryManager GetAuxManager()
        {
            if (_managerResolver == null)
            {
                var defaultResolver = _manager.Services.GetRequiredService<IEasyQueryManagerResolver>();
                if (defaultResolver == null)
                {
                    throw new EasyQueryManagerException("EasyQueryManagerResolver is not defined");
                }
                _managerResolver = defaultResolver.GetManager;
            }
            var manager = _managerResolver(_manager.Options, _manager.Services);
            // The auxiliary manager shares the main manager's model, so the aggregate functions
            // looked up above come from the same model.
            manager.Model = _manager.Model;
            manager.IsAuxiliary = true;
            return manager;
        }

        protected virtual AggrLevelData BuildLevelData(int level, IEqResultSet data)
        {
            var aggrColIds = _aggrSettings.Aggregates.Select(c => c.ColId).ToList();
            // Adds the record-count id so each group's count is stored next to its aggregate
            // values.
            if (_aggrSettings.HasRecordCount)
            {
                aggrColIds.Add(AggregatesContainer.RecCountColumnId);
            }

            var result = new AggrLevelData();

            foreach (var row in data.Rows)
            {
                // Keys come from the same kind of AggrKeyBuilder that AggregatesContainer uses, so
                // string group values are lower-cased the same way unless groups are
                // case-sensitive.
                var key = _aggrKeyBuilder.BuildKey(row, level);
                var valueByCol = new Dictionary<string, object>();
                foreach (var col in data.Cols.Where(col => aggrColIds.Contains(col.Id)))
                {
                    valueByCol.Add(col.Id, row[col.Index]);
                }

                // A later row with the same group values replaces the earlier entry.
                result[key] = valueByCol;
            }

            return result;
        }
    }
}
