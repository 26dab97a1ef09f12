/*
 * Saves, reloads and updates the parameters of a saved report, with loaded values keyed by long
 * id. It also builds parameters from an HttpContext, either from user name and roles
 * asynchronously or from user claims.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using MelroVan.DAL.Models;
using System.Threading.Tasks;
using MelroVan.BL.Reports;

namespace MelroVan.BL.Services
{
    public interface IReportParamService
    {
        void SaveReportParameters(Report savedReport, IEnumerable<ReportParamValue> paramValues);
        Dictionary<long, ReportParamValue> LoadParamValues(long savedReportId);
        void UpdateReportParameters(Report savedReport, IEnumerable<ReportParameter> parameters);
        Task<List<ReportParameter>> GetUsernameAndRoleParameters(HttpContext context);
        List<ReportParameter> GetParametersFromUserClaims(HttpContext httpContext);
    }
}
