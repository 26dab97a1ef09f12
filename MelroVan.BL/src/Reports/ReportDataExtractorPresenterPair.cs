/*
 * Extends the extractor contract for SQL sources, and pairs an extractor type with a presenter
 * type as System.Type values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelroVan.BL.Reports
{
    public interface ISqlReportDataExtractor : IReportDataExtractor
    {
        /// <summary>
        /// Builds DbParameters through the given executor for a command type and returns them as a
        /// lookup keyed by string, so one key can hold several parameters.
        /// </summary>
        ILookup<string,System.Data.Common.DbParameter> CreateDbParameters(MelroVan.Interfaces.ISqlScriptExecutor executor, IEnumerable<IReportParameterForGeneration> parameters, System.Data.CommandType commandType);
    }

    public interface IReportExtractorPresenterPair
    {
        Type Extractor { get; }
        Type Presenter { get; }
    }
}
