/*
 * Edits rows of a sub-report's data, naming the target by subReportId rather than by connection
 * and table as IDataUpdater does; each call returns a long.
 */
using System.Collections;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace MelroVan.BL.Services
{
    public interface IDataUpdateService
    {
        long UpdateColumnValue(long subReportId, string editField, string pkValue, string newValue, IDictionary<string, string> fieldTypes);
        long DeleteRow(long subReportId, string editField, string pkValue);
        /// <summary>
        /// Takes the new row's values from a posted ASP.NET Core form.
        /// </summary>
        long InsertRow(long subReportId, IFormCollection formData);
        long UpsertRow(long subReportId, string pkValue, IDictionary<string, string> fieldValues, IDictionary<string, string> fieldTypes);
    }
}
