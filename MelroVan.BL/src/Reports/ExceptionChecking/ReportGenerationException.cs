using System;

namespace MelroVan.BL.Reports.ExceptionChecking
{
    /// <summary>
    /// A report could not be prepared or generated; carries the id of the report.
    /// </summary>
    public class ReportGenerationException : Exception
    {
        public long ReportId { get; }

        public ReportGenerationException(long reportId, string message) : base(message)
        {
            this.ReportId = reportId;
        }
    }
}
