/*
 * Writes a report's data to a caller-supplied stream as Excel or CSV, given the generation
 * parameters and the user's columns; each export returns a long.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using MelroVan.BL.Reports;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Services
{
    public interface IReportExportService
    {
        Task<long> ExportToExcel(Report report, IEnumerable<IReportParameterForGeneration> parameters, Stream outputStream, IEnumerable<UserColumn> userColumns);
        Task<long> ExportToCsv(Report report, IEnumerable<IReportParameterForGeneration> parameters, Stream outputStream, IEnumerable<UserColumn> userColumns);
    }
}
