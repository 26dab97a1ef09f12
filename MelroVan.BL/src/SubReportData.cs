/*
 * Holds what is needed to show one sub-report: identity and display order, editing, view-switching
 * and chart permissions, output column metadata, data rows as object arrays with an ordered column
 * map, optional chart script or iframe URL, import target names and an error message.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using MelroVan.DAL.Models;
using MelroVan.Interfaces;

namespace MelroVan.BL
{
    [ExcludeFromCodeCoverage]
    public class SubReportData
    {
        public long Id { get; set; }
        public long ReportId { get; set; }
        public string Title { get; set; }
        public bool IsEditable { get; set; }
        public bool InlineEdit { get; set; }
        public bool AllowDataDelete { get; set; }
        public long DisplayOrder { get; set; }
        public IEnumerable<SubReportOutputColumn> OutputColumns { get; set; }
        public bool AllowSwitchView { get; set; }
        public bool AllowModifyChart { get; set; }
        public string DefaultView { get; set; }
        public IOrderedDictionary<string, object> DataColumns { get; set; }
        public IEnumerable<object[]> Data { get; set; }
        public string ChartScript { get; set; }
        public string IFrameUrl { get; set; }
        public string ImportPkFieldName { get; set; }
        public string ImportTableName { get; set; }
        public string ErrorMessage { get; set; }
        public int OrdinalIndexShift { get; set; }
        public string ApiResourceName { get; set; }
    }
}
