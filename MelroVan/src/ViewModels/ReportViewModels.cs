/*
 * View models for running and browsing reports: the parameter form posted back to run, export or
 * save, the result of a run, the report tree, and schedules with their commands.
 * ReportParametersViewModel binds through ReportViewModelBinder instead of the default binder.
 * Only ReportTreeNodeViewModel has logic. Its static converter turns a tree of ReportTreeNode
 * entities into view models recursively, deciding for each node whether the user may edit it and
 * whether it has a schedule that is not deleted.
 */
using System.Collections.Generic;
using System.Linq;
using MelroVan.BL.Helpers;
using MelroVan.BL.Reports;
using MelroVan.BL.Security;
using MelroVan.BL.Services;
using MelroVan.DAL.Models;

namespace MelroVan.ViewModels
{
    /// <summary>
    /// A report's parameter form: the report's head fields, its parameters and the current user's
    /// rights on it. Posted back to run, export or save the report.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.ModelBinder(typeof(MelroVan.Binders.ReportViewModelBinder))]
    public class ReportParametersViewModel
    {
        public int ReportId { get; set; }
        public string ReportTitle { get; set; }
        public string ParentTitle { get; set; }
        public string ReportCreator { get; set; }
        public string GeneratorName { get; set; }
        public string ReportDescription { get; set; }
        public string ReportFileName { get; set; }
        public string CurrentUserName { get; set; }
        public string PrimaryKey { get; set; }
        /// <summary>
        /// "1" when the page refreshes the report by itself.
        /// </summary>
        public string isAutoRefresh { get; set; }
        public long? RootReportId { get; set; }
        /// <summary>
        /// The parent report of a saved report; a negative value is the id of the folder.
        /// </summary>
        public long? ParentReportId { get; set; }
        public long? RefreshInterval { get; set; }
        public long GeneratorId { get; set; }
        public bool RunImmediately { get; set; }
        public bool AllowScheduling { get; set; }
        public bool RunInIframe { get; set; }
        public bool Scheduled { get; set; }
        public bool IsAdmin { get; set; }
        public bool ViewAny { get; set; }
        public bool AllowDataImport { get; set; }
        public bool LockedMode { get; set; }
        public TreeNodeType ReportType { get; set; }
        /// <summary>
        /// Starts as an empty collection, so it is never null unless set to null.
        /// </summary>
        public ParameterCollection<ReportParameterViewModel> Parameters { get; set; } = new ParameterCollection<ReportParameterViewModel>();
        public ReportAcl CurrentUserAcl { get; set; }
    }

    /// <summary>
    /// The result of a report run: the HTML (or URL, or API help) of each sub-report.
    /// </summary>
    public class ReportResultViewModel
    {
        public long ReportId { get; set; }
        public long UserOrRootReportId { get; set; }
        public string Generator { get; set; }
        public string UserLayout { get; set; }
        public string ErrorMessage { get; set; }
        public IEnumerable<SubReportOutput> Report { get; set; }
        public bool RunInIframe { get; set; }
    }

    /// <summary>
    /// A folder or report of the report tree, with the children the user may see.
    /// </summary>
    public class ReportTreeNodeViewModel
    {
        public long Id { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public long? ReportId { get; set; }
        public long? ParentNodeId { get; set; }
        public string Generator { get; set; }
        public bool CanEdit { get; set; }
        public bool IsScheduled { get; set; }
        /// <summary>
        /// Starts empty, so a leaf node has an empty list rather than null.
        /// </summary>
        public List<ReportTreeNodeViewModel> Children { get; set; } = new List<ReportTreeNodeViewModel>();

        /// <summary>
        /// Builds the view model of a node and, recursively, of all its descendants, so the
        /// recursion is as deep as the tree. Navigation properties that read as null give a null
        /// Generator, an IsScheduled of false and no Children, without throwing.
        /// </summary>
        public static ReportTreeNodeViewModel ConvertToReportTreeNodeViewModel(ReportTreeNode node, IUser user, IEnumerable<long> editableReportIds)
        {
            // The ids are enumerated once here. The recursive calls pass this collection on, so
            // the cast succeeds and a lazy query of ids is not run again for every Contains. For
            // example, a query yielding {3, 7} becomes a list once and is reused all the way down
            // the tree.
            var editable = editableReportIds as ICollection<long> ?? editableReportIds.ToList();
            // Administrators may edit every node, folders included. Other users may edit only
            // nodes whose ReportId is in the set, so a node with ReportId 7 and the set {3, 7} is
            // editable, while a folder with no ReportId is not. IsScheduled is true when any
            // schedule of the report is not deleted.
            return new ReportTreeNodeViewModel
            {
                Id = node.Id,
                Title = node.Title,
                Type = node.Type,
                ReportId = node.ReportId,
                ParentNodeId = node.ParentNodeId,
                Generator = node.Report?.Generator?.Name,
                CanEdit = user.IsAdministrator || (node.ReportId.HasValue && editable.Contains(node.ReportId.Value)),
                IsScheduled = node.Report?.ReportSchedules?.Any(s => !s.IsDeleted) ?? false,
                Children = (node.ChildNodes ?? Enumerable.Empty<ReportTreeNode>())
                    .Select(child => ConvertToReportTreeNodeViewModel(child, user, editable)).ToList()
            };
        }
    }

    public class ReportSchedulesViewModel
    {
        public long ReportId { get; set; }
        public bool CanScheduleCustomCommands { get; set; }
        public List<ReportScheduleViewModel> Schedules { get; set; } = new List<ReportScheduleViewModel>();
        public IEnumerable<string> AuthorisedUsers { get; set; }
    }

    public class ReportScheduleViewModel
    {
        public long ScheduleId { get; set; }
        public long ReportId { get; set; }
        public string Kind { get; set; }
        public string Description { get; set; }
        public string Format { get; set; }
        public string Settings { get; set; }
        public string TriggerType { get; set; }
        public string Time { get; set; }
        public IEnumerable<string> Days { get; set; }
        public IEnumerable<string> DaysOfMonth { get; set; }
        public IEnumerable<string> Subscribers { get; set; }
        public bool IsEnabled { get; set; }
        public bool SendIfEmpty { get; set; }
        public bool IsRepeated { get; set; }
        public long? RepeatInterval { get; set; }
        /// <summary>
        /// Has no initializer, unlike Schedules, so it stays null until set.
        /// </summary>
        public List<ScheduledCommandViewModel> ScheduledCommands { get; set; }
    }

    public class ScheduledCommandViewModel
    {
        public long Id { get; set; }
        public long ScheduleId { get; set; }
        public string CommandLine { get; set; }
        public string CommandArgs { get; set; }
    }
}
