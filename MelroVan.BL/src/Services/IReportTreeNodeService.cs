/*
 * Builds the report tree, or one folder of it, as seen by an identity for a given permission, and
 * creates, deletes, moves and renames nodes.
 */
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading.Tasks;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Services
{
    public interface IReportTreeNodeService
    {
        Task<ReportTreeNode> GetReportTree(IIdentity identity, ReportPermission permission, bool includeSavedReports);
        /// <summary>
        /// Unlike GetReportTree, this takes an optional rootNodeId that is null by default.
        /// </summary>
        Task<ReportTreeNode> GetFolder(IIdentity identity, ReportPermission permission, bool includeSavedReports, int? rootNodeId = null);
        ReportTreeNode CreateNode(ReportTreeNode reportTreeNode);
        long? DeleteNodeById(long reportTreeNodeId);
        long? DeleteNodeByReportId(long reportId);
        bool MoveNode(long nodeId, long parentId);
        IEnumerable<string> GetResourceGroupsForNode(long nodeId);
        long? RenameNode(int nodeId, string newName);
    }
}
