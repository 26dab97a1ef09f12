/*
 * Carries a prepared report's output: file names and media type, any error, sub-report outputs,
 * row count, and URL-encoded links for the report and its parent.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using MelroVan.BL.Services;

namespace MelroVan.BL
{
    public class PreparedReport
    {
        public long ReportId { get; set; }
        public string ReportTitle { get; set; }
        public string TempFileName { get; set; }
        public string FileName { get; set; }
        public string FileExtension { get; set; }
        public string MediaType { get; set; }
        /// <summary>
        /// Whitespace runs become one hyphen and the text is lowercased: ReportId 12 with title
        /// "Sales  By Region" gives "12-sales-by-region". A null ReportTitle makes Regex.Replace
        /// throw.
        /// </summary>
        public string ReportLink => HttpUtility.UrlEncode(string.Format("{0}-{1}", ReportId, Regex.Replace(ReportTitle, @"\s+", "-").ToLowerInvariant()));
        public string Error { get; set; }
        public IEnumerable<SubReportOutput> ReportOutput { get; set; }
        public long ParentId { get; set; }
        public string ParentTitle { get; set; }
        /// <summary>
        /// Unlike ReportLink this tolerates a null ParentTitle, yielding e.g. "5-".
        /// </summary>
        public string ParentReportLink => HttpUtility.UrlEncode(string.Format("{0}-{1}", ParentId, Regex.Replace(ParentTitle ?? string.Empty, @"\s+", "-").ToLowerInvariant()));
        public long RowCount { get; set; }
        public string Description { get; set; }
    }
}
