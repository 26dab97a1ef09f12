/*
 * Loads, saves, retitles, removes and deletes reports and saved reports asynchronously, and
 * computes possible parameter values.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelroVan.DAL.Models;
using MelroVan.BL.Reports;

namespace MelroVan.BL.Services
{
    public interface IReportService
    {
        /// <summary>
        /// By default no values are loaded and submittedParameters is null.
        /// </summary>
        Task<Report> LoadReportAsync(long reportId, bool loadValues = false, ParameterCollection<ReportParameterViewModel> submittedParameters = null);
        Task<Report> SaveReportAsync(long reportId, long generatorId, string title, IEnumerable<ReportParameter> parameters, string creator, string fileName);
        Task<bool> SetReportTitleAsync(long reportId, string title);
        Task<List<string>> DeleteSavedReportAsync(long savedReportId);
        Task<List<string>> RemoveReportAsync(long reportId);
        Task<bool> SetReportFileNameAsync(long reportId, string fileName);
        /// <summary>
        /// Works from a JSON string, an SQL comment and the current parameters; protectValues is
        /// true unless the caller passes false.
        /// </summary>
        PossibleValues GetPossibleValues(string possibleValuesJson, string sqlComment, IEnumerable<IReportParameterForGeneration> parameters, bool protectValues = true);
        
        Task<bool> DeleteRemovedReportAsync(long removedReportId);
        /// <summary>
        /// The result is a nullable long, so callers must handle null.
        /// </summary>
        Task<long?> GetReportIdByResourceNameAsync(string resourceName);
    }
}
