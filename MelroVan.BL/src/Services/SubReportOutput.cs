/*
 * Data carrier for one rendered sub-report. It holds the HTML, chart script, display and edit
 * flags, the stored user table and chart data, and the dictionary rows built for API output.
 */
using System.Collections.Generic;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Services
{
    public class SubReportOutput
    {
        public long SubReportId { get; set; }
        public bool IsEditable { get; set; }
        public bool IsError { get; set; }
        public string Html { get; set; }
        public string ChartScript { get; set; }
        public string TabName { get; set; }
        public long DisplayOrder { get; set; }
        public bool AllColumnsVisible { get; set; }
        public bool AllowSwitchView { get; set; }
        public bool AllowModifyChart { get; set; }
        public string DefaultView { get; set; }
        /// <summary>
        /// The setter is internal, so only code in this assembly can assign RowCount.
        /// </summary>
        public long RowCount { get; internal set; }
        public object UserTableData { get; set; }
        public IEnumerable<Dictionary<string, string>> ApiData { get; set; }
        public string UserChartData { get; set; }
        public bool InlineEdit { get; set; }
    }
}
