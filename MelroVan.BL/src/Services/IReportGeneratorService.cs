/*
 * Asynchronously produces sub-report outputs for one user from a report, its generation parameters
 * and the user's column preferences.
 */
using MelroVan.BL.Reports;
using System.Collections.Generic;
using MelroVan.DAL.Models;
using System.Threading.Tasks;
using MelroVan.BL.Security;

namespace MelroVan.BL.Services
{
    public interface IReportGeneratorService
    {
        Task<IEnumerable<SubReportOutput>> GenerateReport(Report report, IEnumerable<IReportParameterForGeneration> parameters, IUser user, IEnumerable<UserColumn> userColumnPeference);
    }
}
