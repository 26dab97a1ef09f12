/*
 * Resolves text from a source string. The name and file name forms also take the report, typed as
 * object, and the generation parameters.
 */
using System.Collections.Generic;
using MelroVan.BL.Reports;

namespace MelroVan.BL.Services
{
    public interface IMacroService
    {
        string GetValue(string source);
        string GetName(string source, object report, IEnumerable<IReportParameterForGeneration> parameters);
        string GetFileName(string source, object report, IEnumerable<IReportParameterForGeneration> parameters);
    }
}
