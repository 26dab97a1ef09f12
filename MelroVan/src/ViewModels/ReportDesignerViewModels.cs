/*
 * Models of a report in the designer: a shared base of head fields, a view model sent to the page
 * with whole domain objects, and an edit model posted back with lighter parameter rows. The view
 * model and the edit model share SubReportDesignerModel for sub-reports. Validation here comes
 * only from the [Required] attributes, which model binding checks on the posted edit model and its
 * rows.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using MelroVan.BL;
using MelroVan.BL.Reports;
using MelroVan.DAL.Models;

namespace MelroVan.ViewModels.ReportDesigner
{
    /// <summary>
    /// The head fields of a report in the designer.
    /// </summary>
    public abstract class ReportDesignerModelBase
    {
        public long ReportId { get; set; }
        public long GeneratorId { get; set; }
        public long? TreeNodeId { get; set; }
        /// <summary>
        /// [Required] rejects null, empty and whitespace-only titles, since empty strings are not
        /// allowed by default.
        /// </summary>
        [Required]
        public string ReportTitle { get; set; }
        public string Description { get; set; }
        public string ReportFileName { get; set; }
        public bool RunImmediately { get; set; }
        public bool AllowScheduling { get; set; }
        public bool RunInIframe { get; set; }
        public long? RefreshInterval { get; set; }
    }

    /// <summary>
    /// A report as the designer shows it.
    /// </summary>
    public class ReportDesignerViewModel : ReportDesignerModelBase
    {
        /// <summary>
        /// Nullable here but not on the edit model, where an unposted value binds as 0.
        /// </summary>
        public long? ParentTreeNodeId { get; set; }
        public bool CanRun { get; set; }
        public bool CanGrant { get; set; }
        public bool ViewOnly { get; set; }
        public ReportGenerator Generator { get; set; }
        /// <summary>
        /// Sorted by display order after mapping.
        /// </summary>
        public List<ReportParameter> Parameters { get; set; }
        public List<SubReportDesignerModel> SubReports { get; set; }
        public ConnectionString[] ConnectionStrings { get; set; }
        public List<DataUpdater> DataUpdaters { get; set; }
    }

    /// <summary>
    /// A report as the designer posts it back to be saved.
    /// </summary>
    public class ReportDesignerEditModel : ReportDesignerModelBase
    {
        public long ParentTreeNodeId { get; set; }
        /// <summary>
        /// Both lists start empty, so a post without parameters or sub-reports gives empty lists
        /// rather than null.
        /// </summary>
        public List<ReportParameterEditModel> Parameters { get; set; } = new List<ReportParameterEditModel>();
        [Required]
        public List<SubReportDesignerModel> SubReports { get; set; } = new List<SubReportDesignerModel>();
    }

    public class SubReportDesignerModel
    {
        public long Id { get; set; }
        public long ReportId { get; set; }
        public long DisplayOrder { get; set; }
        /// <summary>
        /// Negative when no data source is chosen; only values of 0 and above are stored.
        /// </summary>
        public long? ConnectionStringId { get; set; }
        [Required]
        public string SubReportTitle { get; set; }
        public string SqlQuery { get; set; }
        /// <summary>
        /// Takes System.Data's CommandType values: Text, StoredProcedure or TableDirect.
        /// </summary>
        public CommandType SqlCommandType { get; set; }
        public string IFrameUrl { get; set; }
        public string ApiResourceName { get; set; }
        public string ChartData { get; set; }
        public string DefaultView { get; set; }
        public string ImportPkFieldName { get; set; }
        public string ImportTableName { get; set; }
        public bool AllowSwitchView { get; set; }
        public bool AllowModifyChart { get; set; }
        public bool AllowDataImport { get; set; }
        public bool AllowDataEdit { get; set; }
        public bool AllowDataDelete { get; set; }
        public bool InlineEdit { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null when nothing is posted for it.
        /// </summary>
        public ICollection<SubReportOutputColumn> OutputColumns { get; set; }
    }

    public class ReportParameterEditModel
    {
        public long Id { get; set; }
        [Required]
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public InputControlType Type { get; set; }
        public bool IsOptional { get; set; }
        /// <summary>
        /// Nullable, unlike a sub-report's DisplayOrder, so a parameter may have no order.
        /// </summary>
        public long? DisplayOrder { get; set; }
        public PossibleValues PossibleValues { get; set; }
    }

    /// <summary>
    /// A data-updater method that the designer may offer for a sub-report.
    /// </summary>
    public class DataUpdater
    {
        /// <summary>
        /// Names a method by assembly, type and method name as plain strings; nothing here checks
        /// that they resolve.
        /// </summary>
        public string Assembly { get; set; }
        public string Type { get; set; }
        public string DisplayName { get; set; }
        public string MethodName { get; set; }
    }
}
