/*
 * Serves the report tree as JSON to signed-in users and applies folder creation, renames, moves
 * and deletions. Each change first checks a global permission through EnsureAuthorizedFor, which
 * throws on refusal so the HandleFailure filter answers with 403. Only then does it call the tree
 * service. Reading the tree combines three lookups: the current user, the tree filtered by the
 * requested permission, and the reports the user may design, which the view model conversion uses.
 */
using System.Linq;
using System.Threading.Tasks;
using MelroVan.BL.Helpers;
using MelroVan.BL.Security;
using MelroVan.BL.Services;
using MelroVan.DAL.Models;
using MelroVan.Infrastructure;
using MelroVan.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace MelroVan.Controllers
{
    /// <summary>
    /// The report tree as JSON, and the changes to it: new folders, renames, moves and deletions.
    /// Node ids follow the tree service: a negative id is a folder node, a positive one a report.
    /// </summary>
    [Authorize]
    public class ReportTreeController : Controller
    {
        private readonly IReportTreeNodeService reportTreeNodeService;
        private readonly IReportService reportService;
        private readonly ISchedulerService schedulerService;
        private readonly IAccessControlService accessControlService;

        public ReportTreeController(IReportTreeNodeService reportTreeNodeService, IReportService reportService, ISchedulerService schedulerService,
            IAccessControlService accessControlService)
        {
            this.reportTreeNodeService = reportTreeNodeService;
            this.reportService = reportService;
            this.schedulerService = schedulerService;
            this.accessControlService = accessControlService;
        }

        [HttpGet]
        [HandleFailure("GenericFailure")]
        public async Task<ActionResult> GetReportTree(ReportPermission permission, bool includeSavedReports)
        {
            var user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            var root = await reportTreeNodeService.GetReportTree(HttpContext.User.Identity, permission, includeSavedReports);
            // The Design ids are fetched apart from the tree's own filter, so whatever permission
            // the tree was read with, the view still knows which reports the user may edit.
            var editableReportIds = await accessControlService.GetAccessibleReportIds(HttpContext.User.Identity.Name, ReportPermission.Design);
            return new JsonNetResult { Data = ReportTreeNodeViewModel.ConvertToReportTreeNodeViewModel(root, user, editableReportIds) };
        }

        [HttpPost]
        [HandleFailure("GenericFailure")]
        public async Task<ActionResult> CreateNode(long parentNodeId, string title)
        {
            await EnsureAuthorizedFor(GlobalPermission.CreateFolder);
            // New nodes are always folders. The returned id is negated to follow the rule that
            // folder ids are negative, so stored node 7 is sent as -7.
            var node = reportTreeNodeService.CreateNode(new ReportTreeNode { ParentNodeId = parentNodeId, Title = title, Type = TreeNodeType.Folder.ToString() });
            return new JsonNetResult { Data = new { id = -node.Id } };
        }

        [HttpPost]
        [HandleFailure("GenericFailure")]
        public async Task<ActionResult> RenameNode(int nodeId, string newName)
        {
            // Renaming checks CreateFolder, the same permission as creating or deleting a folder.
            await EnsureAuthorizedFor(GlobalPermission.CreateFolder);
            return new JsonNetResult { Data = new { refresh = reportTreeNodeService.RenameNode(nodeId, newName) } };
        }

        [HttpPost]
        [HandleFailure("GenericFailure")]
        public async Task<ActionResult> MoveNode(long nodeId, long parentId)
        {
            await EnsureAuthorizedFor(GlobalPermission.MoveFolder);
            return new JsonNetResult { Data = new { success = reportTreeNodeService.MoveNode(nodeId, parentId) } };
        }

        [HttpPost]
        [HandleFailure("GenericFailure")]
        public async Task<ActionResult> DeleteNodeById(long nodeId)
        {
            // Deleting a folder node needs only CreateFolder, while deleting a report goes through
            // DeleteNodeByReportId and needs ReportDelete.
            await EnsureAuthorizedFor(GlobalPermission.CreateFolder);
            return new JsonNetResult { Data = new { refresh = reportTreeNodeService.DeleteNodeById(nodeId) } };
        }

        /// <summary>
        /// Removes a report with its node, and the scheduler jobs of its schedules.
        /// </summary>
        [HttpPost]
        [HandleFailure("GenericFailure")]
        public async Task<ActionResult> DeleteNodeByReportId(long reportId)
        {
            await EnsureAuthorizedFor(GlobalPermission.ReportDelete);
            // The tree node goes first, then the report. The report removal returns the task ids
            // of its schedules, and those are handed to the scheduler so their jobs are removed
            // too.
            var refresh = reportTreeNodeService.DeleteNodeByReportId(reportId);
            var removedTaskIds = await reportService.RemoveReportAsync(reportId);
            schedulerService.DeleteRemovedSchedules(removedTaskIds);
            return new JsonNetResult { Data = new { refresh } };
        }

        /// <summary>
        /// Builds the user from the current identity on each call and throws instead of returning a
        /// result, so callers need no check of their own.
        /// </summary>
        private async Task EnsureAuthorizedFor(GlobalPermission permission)
        {
            var user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
            if (!user.IsAuthorizedFor(permission))
            {
                throw new AuthorizationFailureException($"The permission \"{permission}\" is required.");
            }
        }
    }
}
