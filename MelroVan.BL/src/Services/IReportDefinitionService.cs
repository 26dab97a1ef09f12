/*
 * Converts a Report to a definition string, and a definition string back to a Report.
 */
using MelroVan.DAL.Models;

namespace MelroVan.BL.Services
{
    public interface IReportDefinitionService
    {
        string GetReportDefinition(Report report);
        Report GetReport(string reportDefinition);
    }
}
