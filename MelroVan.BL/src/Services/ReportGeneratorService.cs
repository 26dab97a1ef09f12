/*
 * Renders a report by choosing an extractor and presenter pair from the report generator's name,
 * case-insensitively. Names not in the map fall back to a null pair. Both types are resolved from
 * the service provider. The data is extracted first, then passed to the presenter together with
 * three per-report permission flags for the user.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.PlatformAbstractions;
using Newtonsoft.Json;
using MelroVan.BL.Helpers;
using MelroVan.BL.Reports;
using MelroVan.BL.Security;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelroVan.BL.Services
{
    public class ReportGeneratorService : IReportGeneratorService
    {
        private readonly IServiceProvider serviceProvider;
        private readonly IAccessControlService accessControlService;

        public ReportGeneratorService(IServiceProvider serviceProvider, IAccessControlService accessControlService) {
            this.serviceProvider = serviceProvider;
            this.accessControlService = accessControlService;
        }

        /// <summary>
        /// Shared fallback for generator names missing from the map.
        /// </summary>
        private static readonly IReportExtractorPresenterPair NullExtractorPresenterPair = new ReportExtractorPresenterPair<INullExtractor, INullPresenter>();
        /// <summary>
        /// The two SQL-based entries share the same extractor and differ only in the presenter, so
        /// the same query data can be shown as an HTML table or through the API presenter.
        /// </summary>
        private static readonly Dictionary<string, IReportExtractorPresenterPair> ExtractorPresenterMap = new Dictionary<string, IReportExtractorPresenterPair>(StringComparer.InvariantCultureIgnoreCase) {
            {"SqlReportGenerator", new ReportExtractorPresenterPair<ISqlReportDataExtractor, IDataTableHtmlPresenter>()},
            {"IFrameReportGenerator", new ReportExtractorPresenterPair<IFrameExtractor, IFramePresenter>()},
            {"SqlApiGenerator", new ReportExtractorPresenterPair<ISqlReportDataExtractor, IApiPresenter>()}
        };

        public async Task<IEnumerable<SubReportOutput>> GenerateReport(Report report, IEnumerable<IReportParameterForGeneration> parameters, IUser user, IEnumerable<UserColumn> userColumnPeference) {
            report.ValidateForGeneration();

            var pair = ExtractorPresenterMap.ContainsKey(report.Generator.Name)
                                    ? ExtractorPresenterMap[report.Generator.Name]
                                    : NullExtractorPresenterPair;

            // The pair holds types rather than instances, so the concrete extractor and presenter
            // come from the dependency injection container on each call.
            var extractor = (IReportDataExtractor)serviceProvider.GetService(pair.Extractor);

            var extractedData = await extractor.ExtractData(parameters, report);

            var presenter = (IReportDataPresenter)serviceProvider.GetService(pair.Presenter);

            // Each permission check is awaited in turn before rendering starts; the flags cover
            // inserting, editing and removing data for this report.
            return await presenter.RenderReportData(extractedData, userColumnPeference,
                allowDataInsert: await user.IsAuthorizedFor(accessControlService.CreateReportAccessRequest(report.Id, ReportPermission.DataInsert)),
                allowDataEdit: await user.IsAuthorizedFor(accessControlService.CreateReportAccessRequest(report.Id, ReportPermission.DataEdit)),
                allowDelete: await user.IsAuthorizedFor(accessControlService.CreateReportAccessRequest(report.Id, ReportPermission.DataRemove)),
                user: user);
        }

    }
}
