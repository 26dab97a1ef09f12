/*
 * Exports a report to indented JSON with a version number and the id and name of each connection
 * string it references, and imports such JSON back into a Report. On import, exported connection
 * ids are mapped to local ones by matching connection names case-insensitively. The mapping is
 * then applied to sub-reports and to parameter possible-value settings, and ids with no local
 * match become null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using Newtonsoft.Json.Converters;
using MelroVan.BL.Helpers;
using MelroVan.BL.Reports;

namespace MelroVan.BL.Services
{
    public class ReportDefinitionService : IReportDefinitionService
    {
        private readonly IUnitOfWork uow;
        private readonly JsonSerializerSettings serializerSettings;
        /// <summary>
        /// Import accepts definitions whose Version is no greater than this value.
        /// </summary>
        private const double DefinitionVersion = 1.0;

        public ReportDefinitionService(IUnitOfWork uow)
        {
            this.uow = uow;
            // StringEnumConverter writes enum values as their names rather than numbers.
            this.serializerSettings = new JsonSerializerSettings()
            {
                Converters = new List<JsonConverter>()
                    {
                        new StringEnumConverter()
                    },
                ContractResolver = new ModelMetadataTypeAttributeContractResolver(false)
            };
        }

        public string GetReportDefinition(Report report)
        {
            var ccConnectionStringIds = new List<long?>();
            ccConnectionStringIds.AddRange(report.SubReports.Select(x => x.ConnectionStringId));
            // Parameters are chosen by a substring test of their raw PossibleValues JSON for the
            // Dynamic kind's name, then parsed for their connection id.
            ccConnectionStringIds.AddRange(report.ReportParams.Where(x=> !string.IsNullOrWhiteSpace(x.PossibleValues) && x.PossibleValues.Contains(PossibleValuesKind.Dynamic.ToString()))
                .Select(p => PossibleValues.FromJson(p.PossibleValues).ConnectionStringId));


            // Nulls are dropped and duplicates removed, so each referenced connection is listed
            // once.
            var distinctConnectionStringIds = ccConnectionStringIds.Where(x => x.HasValue).Distinct();
                var connections = uow.Repository.Get<ConnectionString>(x => distinctConnectionStringIds.Contains(x.Id))
                                    .Select(y => new IdNamePair() { Id = y.Id, Name = y.Name });

            var definition = new ReportDefinition()
            {
                Report = report,
                Connections = connections,
                Version = DefinitionVersion
            };

            return JsonConvert.SerializeObject(definition, Formatting.Indented, serializerSettings);
        }

        public Report GetReport(string reportDefinition)
        {
            var definition = JsonConvert.DeserializeObject<ReportDefinition>(reportDefinition);

            if (definition.Version > DefinitionVersion)
            {
                throw new Exception("Report definition version mismatch");
            }

            var definedConnections = definition.Connections;

            var connections = uow.Repository.GetAll<ConnectionString>().Select(x => new { x.Name, x.Id }).ToList();

            IDictionary<long, long> connectionMapping = new Dictionary<long, long>();

            // An exported {Id 7, "Sales"} with a local "sales" of Id 3 adds 7→3; exported
            // connections with no local name match add nothing.
            foreach (var connection in definedConnections)
            {
                var matchedConnection = connections.FirstOrDefault(c => c.Name.Equals(connection.Name, StringComparison.InvariantCultureIgnoreCase));
                if (matchedConnection != null)
                {
                    connectionMapping.Add(Convert.ToInt32(connection.Id), matchedConnection.Id);
                }
            }

            var report = definition.Report;

            // ToList only copies references, so ForEach changes the report's own sub-report and
            // parameter objects.
            report.SubReports.ToList().ForEach(r => r.ConnectionStringId = GetConnectionStringId(r.ConnectionStringId, connectionMapping));

            report.ReportParams.ToList().ForEach(p => UpdateConnectionStringId(p, connectionMapping));


            return report;
        }

        /// <summary>
        /// Every parameter with non-blank PossibleValues is parsed and rewritten through ToJson,
        /// not only dynamic ones.
        /// </summary>
        private static void UpdateConnectionStringId(ReportParam param, IDictionary<long, long> connectionMapping)
        {
            if (string.IsNullOrWhiteSpace(param.PossibleValues))
            {
                return;
            }
            var possibleValue = PossibleValues.FromJson(param.PossibleValues);
            possibleValue.ConnectionStringId = GetConnectionStringId(possibleValue.ConnectionStringId, connectionMapping);
            param.PossibleValues = possibleValue.ToJson();
        }

        private static long? GetConnectionStringId(long? id, IDictionary<long, long> connectionMapping)
        {
            if (!id.HasValue)
            {
                return null;
            }

            // An id absent from the mapping becomes null instead of keeping the exported value.
            return connectionMapping.ContainsKey(id.Value) ? connectionMapping[id.Value] : (long?)null;
        }
    }
}
