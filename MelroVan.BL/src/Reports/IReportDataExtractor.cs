/*
 * Asynchronously turns a Report and its generation parameters into SubReportData, the input type
 * of IReportDataPresenter.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Reports
{
    public interface IReportDataExtractor
    {
        Task<IEnumerable<SubReportData>> ExtractData(IEnumerable<IReportParameterForGeneration> parameters, Report report);
    }
}
