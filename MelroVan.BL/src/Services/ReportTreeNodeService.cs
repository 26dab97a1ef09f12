/*
 * Loads and edits a tree of folder, report and saved-report nodes through a unit of work. The read
 * methods turn the caller's identity into a user. If a global permission covers the request, they
 * load every non-deleted node; otherwise they keep only report nodes whose IDs the access-control
 * service allows, then prune folders left empty. Create, rename and soft delete change a node and
 * commit at once. Moving also recomputes resource groups along the ancestor chain and updates the
 * ACL of the moved report, or of every report under a moved folder. Tree-node IDs travel as
 * negatives and report IDs as positives, both in return values and in MoveNode's arguments.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Threading.Tasks;
using MelroVan.BL.Helpers;
using MelroVan.BL.Security;
using MelroVan.DAL;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Services
{
    public class ReportTreeNodeService : IReportTreeNodeService
    {
        private readonly IUnitOfWork _uow;
        private readonly IAccessControlService _accessControlService;

        public ReportTreeNodeService(IUnitOfWork uow, IAccessControlService accessControlService)
        {
            _uow = uow;
            _accessControlService = accessControlService;
        }

        public async Task<ReportTreeNode> GetFolder(IIdentity identity,
            ReportPermission permission = ReportPermission.Run, bool includeSavedReports = false,
            int? startNodeId = null)
        {
            var user = await _accessControlService.CreateUserFromIdentity(identity);
            List<ReportTreeNode> treeNodes;
            
            // The admin role skips the match check, but global Run covers only Run requests and
            // global View only View requests, so a user holding just ReportView who asks for Run
            // falls to the ACL branch.
            if (user.IsInRole("__admin") || (user.IsAuthorizedFor(GlobalPermission.ReportRun) && permission == ReportPermission.Run)
                || (user.IsAuthorizedFor(GlobalPermission.ReportView) && permission == ReportPermission.View))
            {
                // no need for permission restriction if user has permission
                Expression<System.Func<ReportTreeNode, bool>> filter;

                if (includeSavedReports)
                {
                    filter = node => !node.IsDeleted;
                }
                else
                {
                    filter = node =>
                        !node.IsDeleted
                        && node.Type != "SavedReport";
                }

                // Nothing is pruned here, so folders without reports stay in the returned tree.
                treeNodes = _uow.Repository.Get(filter).ToList();
            }
            else
            {
                // filter based on AccessControl List
                // get a list of accessible report ids
                 var accessibleReportIds = await _accessControlService.GetAccessibleReportIds(identity.Name, permission);

                Expression<System.Func<ReportTreeNode, bool>> filter;
                if (includeSavedReports)
                {
                    // Folders have no ReportId and always pass; a report node passes only if its
                    // ID is in the accessible list.
                    filter = node => !node.IsDeleted
                                     && (!node.ReportId.HasValue || accessibleReportIds.Contains(node.ReportId.Value));
                }
                else
                {
                    filter = node => !node.IsDeleted
                                     && node.Type != "SavedReport"
                                     && (!node.ReportId.HasValue || accessibleReportIds.Contains(node.ReportId.Value));
                }

                treeNodes = _uow.Repository.Get(filter).ToList();

                // Pruning detaches folders from their parent's ChildNodes but leaves them in
                // treeNodes, so a startNodeId can still select a pruned folder.
                RemoveEmptyFolders(treeNodes);
            }

            // Single throws if the start node was deleted or filtered out, or if no root or more
            // than one root was loaded.
            return (startNodeId != null) ? treeNodes.Single(x => x.Id == startNodeId) : treeNodes.Single(x => x.ParentNodeId == null);
            
        }

        public async Task<ReportTreeNode> GetReportTree(IIdentity identity,
            ReportPermission permission = ReportPermission.Run, bool includeSavedReports = false)
        {
            var user = await _accessControlService.CreateUserFromIdentity(identity);
            // Unlike GetFolder, the admin role alone does not bypass the ACL branch here.
            if (user.IsAuthorizedFor(GlobalPermission.ReportRun) && permission == ReportPermission.Run
                || user.IsAuthorizedFor(GlobalPermission.ReportView) && permission == ReportPermission.View)
            {
                Expression<System.Func<ReportTreeNode, bool>> filter;

                if (includeSavedReports)
                {
                    filter = node => !node.IsDeleted;
                }
                else
                {
                    filter = node =>
                        !node.IsDeleted
                        && node.Type != "SavedReport";
                }

                // no need for permission restriction if user has permission
                return _uow.Repository.GetReportTreeNode(filter).Single(x => x.ParentNodeId == null);
            }

            // filter based on AccessControl List
            // get a list of accessible report ids
            var accessibleReportIds = await _accessControlService.GetAccessibleReportIds(identity.Name, permission);

            Expression<System.Func<ReportTreeNode, bool>> filter2;
            if (includeSavedReports)
            {
                filter2 = node => !node.IsDeleted
                                  && (!node.ReportId.HasValue || accessibleReportIds.Contains(node.ReportId.Value));
            }
            else
            {
                filter2 = node => !node.IsDeleted
                                  && node.Type != "SavedReport"
                                  && (!node.ReportId.HasValue || accessibleReportIds.Contains(node.ReportId.Value));
            }

            var treeNodes = _uow.Repository.GetReportTreeNode(filter2).ToList();

            // A saved report whose parent was loaded by ParentNodeId but not by the filter
            // (ParentNode null) is re-hung on that parent's own parent, looked up with an
            // unfiltered query; if the parent is missing, ParentNode stays null.
            foreach (var node in treeNodes.Where(x => x.Type == "SavedReport"
                                                      && x.ParentNode == null
                                                      && x.ParentNodeId != null))
            {
                var parentNode = _uow.Repository.GetReportTreeNode(x => x.Id == node.ParentNodeId).SingleOrDefault();

                node.ParentNode = parentNode?.ParentNode;
            }
            RemoveEmptyFolders(treeNodes);
            // Throws unless exactly one loaded node has no parent.
            return treeNodes.Single(x => x.ParentNodeId == null);
        }

        public ReportTreeNode CreateNode(ReportTreeNode rtn)
        {
            var node = _uow.Repository.Add(rtn);
            // Committed immediately, so the returned node is already persisted.
            _uow.Commit();
            return node;
        }

        public long? RenameNode(int nodeId, string newName)
        {
            var rtn = _uow.Repository.GetById<ReportTreeNode>(nodeId);

            if (rtn == null || rtn.IsDeleted) return null;

            rtn.Title = newName;
            _uow.Commit();
            // Returns the ID negated as a folder-style reference: renaming node 12 returns -12.
            return -nodeId;
        }

        public long? DeleteNodeById(long reportTreeNodeId)
        {
            var rtn = _uow.Repository.GetById<ReportTreeNode>(reportTreeNodeId);

            if (rtn == null || rtn.IsDeleted) return null;

            // Soft delete only; child nodes keep IsDeleted false.
            rtn.IsDeleted = true;
            _uow.Commit();
            if (!rtn.ParentNodeId.HasValue) return 0; // this tree has been deleted (0 caused a reload of all trees)
            var parent = _uow.Repository.GetById<ReportTreeNode>(rtn.ParentNodeId.Value);
            // For example, a parent report with ReportId 42 gives 42, while a parent folder with
            // Id 7 gives -7.
            return (parent.ReportId.HasValue) ? parent.ReportId.Value : -parent.Id; // (negative) if parent is a folder

        }

        public long? DeleteNodeByReportId(long reportId)
        {
            // Only the first node with that ReportId is deleted; null comes back if none exists or
            // it is already deleted.
            var rtn = _uow.Repository.Get<ReportTreeNode>(x => x.ReportId == reportId).FirstOrDefault();
            if (rtn == null) return null;
            return DeleteNodeById(rtn.Id);
        }

        public bool MoveNode(long nodeId, long parentId)
        {
            // nodeId will be positive if node belongs in reports
            var node = nodeId < 0
                ? _uow.Repository.GetById<ReportTreeNode>(-nodeId)
                : _uow.Repository.Get<ReportTreeNode>(x => x.ReportId == nodeId).FirstOrDefault();
            
            // New parentId is always negative (as it always corresponds to a book/folder)
            var parent = _uow.Repository.GetById<ReportTreeNode>(-parentId);

            // Safety checks: Ensure Non-null and that parent is a 'Folder' node
            if (node == null || parent == null || node.Type == TreeNodeType.SavedReport.ToString() || parent.Type != TreeNodeType.Folder.ToString())
            {
                // Returns without touching ACLs or the parent link; saved reports cannot be moved
                // and targets must be folders.
                return false;
            }

            // The new parent must not be the node itself or lie beneath it
            for (var ancestor = parent; ancestor != null;
                 ancestor = ancestor.ParentNodeId.HasValue ? _uow.Repository.GetById<ReportTreeNode>(ancestor.ParentNodeId.Value) : null)
            {
                // Walks from the new parent up to the root; for example, moving folder 5 under
                // folder 9, whose parent is 5, is refused because that would form a cycle.
                if (ancestor.Id == node.Id) return false;
            }

            // Get existing resource groups which need to be removed from the report acl
            var currentResourceGroups = GetResourceGroupsForNode(node.Id).ToList();

            // The new resource groups need to be added the the report acl
            var newResourceGroups = GetResourceGroupsForNode(-parentId).ToList(); // Negate this id as the custom hierarchy method definition requires it

            // add the node's own resource group.
            if (!string.IsNullOrWhiteSpace(node.ResourceGroup)) newResourceGroups.Add(node.ResourceGroup);

            // A positive nodeId is itself the report ID, so the report's ACL is updated directly.
            if (nodeId > 0)
            {
                _accessControlService.UpdateAclForReport(nodeId, newResourceGroups, currentResourceGroups, ReportPermission.Run);
            }
            else
            {
                // update acl for all child reports.
                UpdateChildReportAcl(node, newResourceGroups, currentResourceGroups, ReportPermission.Run);
            }

            // if all ok
            node.ParentNodeId = -parentId; // maintain parent node id negation
            // Only here is the new parent persisted; the ACL changes above go through the
            // access-control service before this commit.
            _uow.Commit();

            return true;
        }

        /// <summary>
        /// Depth-first over non-deleted children. Report nodes with a ReportId get their ACL
        /// updated; every other child, including saved reports, is recursed into. The permission
        /// argument is passed down, but each update uses Run.
        /// </summary>
        private void UpdateChildReportAcl(ReportTreeNode node, IEnumerable<string> addPrincipals, IEnumerable<string> removePrincipals,
            ReportPermission permission)
        {
            var childNodes = _uow.Repository.Get<ReportTreeNode>(x => x.ParentNodeId == node.Id && !x.IsDeleted);

            foreach (var childNode in childNodes)
            {
                if (childNode.Type == "Report" && childNode.ReportId != null)
                {
                    _accessControlService.UpdateAclForReport(childNode.ReportId.Value, addPrincipals, removePrincipals, ReportPermission.Run);
                }
                else
                {
                    UpdateChildReportAcl(childNode, addPrincipals, removePrincipals, permission);
                }
            }
        }

        /// <summary>
        /// Lazy iterator: each repository lookup runs only as the caller enumerates. It walks from
        /// the node to the root and yields non-blank groups nearest first, including groups on
        /// deleted ancestors. An unknown nodeId yields nothing, as do nodes with no groups.
        /// MoveNode calls ToList so both walks finish before the parent changes.
        /// </summary>
        public IEnumerable<string> GetResourceGroupsForNode(long nodeId)
        {
            var node = _uow.Repository.GetById<ReportTreeNode>(nodeId); 
            while (node != null)
            {
                if (!string.IsNullOrWhiteSpace(node.ResourceGroup)) {
                    yield return node.ResourceGroup;
                }

                if (!node.ParentNodeId.HasValue) break;
                node = _uow.Repository.GetById<ReportTreeNode>(node.ParentNodeId.Value); 
            }
        }

        /// <summary>
        /// Post-order, so a folder whose only children were empty folders is emptied first and then
        /// removed too.
        /// </summary>
        private static void RemoveEmptyFolders(IEnumerable<ReportTreeNode> nodes)
        {
            if (nodes == null) return;

            // Iterates over a snapshot, since removing a node from its parent's ChildNodes may
            // change the collection passed in on the recursive call.
            foreach (var node in nodes.ToArray())
            {
                RemoveEmptyFolders(node.ChildNodes);

                if (node.ChildNodes != null && node.ChildNodes.Any()) continue;
                // Report nodes are always kept, and so is a node with no ParentNode, such as the
                // root, even when empty.
                if (node.ReportId != null || node.ParentNode == null) continue; // only remove empty folders
                node.ParentNode.ChildNodes.Remove(node);
            }
        }

        
    }
}
