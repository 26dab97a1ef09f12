/*
 * Lists the importable fields of each sub-report, then imports a stream into one sub-report, with
 * insert-only and continue-on-error flags.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;


namespace MelroVan.BL.Services
{
    public interface IDataImportService
    {
        Task<IEnumerable<SubReportImportInfo>> GetImportFields(long reportId);
        Task<SubReportImportResult> ImportData(long reportId, long subReportId, bool insertOnly, bool continueOnError, Stream fileContents);
    }
}
