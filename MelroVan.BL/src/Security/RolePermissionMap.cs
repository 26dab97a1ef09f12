/*
 * Static lookup from role names to the global permissions each role grants, with role names
 * matched ignoring case. GetRolePermissions returns the mapped list, or a new empty list for an
 * unknown role, so callers can combine results across roles without null checks.
 */
using System;
using System.Collections.Generic;

namespace MelroVan.BL.Security
{
    public static class RolePermissionMap
    {
        /// <summary>
        /// The admin role carries nine permissions, including AdministerSystem and ManageData. The
        /// other four roles grant one or two each.
        /// </summary>
        private static readonly IDictionary<string, IList<GlobalPermission>> PermissionLookup =
            new Dictionary<string, IList<GlobalPermission>>(StringComparer.OrdinalIgnoreCase)
            {
                {
                    "__admin", new[]
                    {
                        GlobalPermission.AdministerSystem, GlobalPermission.ReportCreate,
                        GlobalPermission.ReportDelete, GlobalPermission.ReportRun, GlobalPermission.ReportView,
                        GlobalPermission.ScheduleCustomCommands, GlobalPermission.CreateFolder, GlobalPermission.MoveFolder,GlobalPermission.ManageData
                    }
                },
                {"__developer", new[] {GlobalPermission.ReportCreate, GlobalPermission.ScheduleCustomCommands}},
                {"__run_any", new[] {GlobalPermission.ReportRun}},
                {"__view_any", new[] {GlobalPermission.ReportView}},
                {"__scheduler", new[] {GlobalPermission.ScheduleCustomCommands}}
            };

        /// <summary>
        /// Find user global permission for given role
        /// </summary>
        /// <param name="role">Application role</param>
        /// <returns>List of global permissions</returns>
        public static IList<GlobalPermission> GetRolePermissions(string role)
        {
            // Because of the OrdinalIgnoreCase comparer, "__ADMIN" finds the "__admin" entry. A
            // null role makes ContainsKey throw.
            if (!PermissionLookup.ContainsKey(role))
            {
                return new List<GlobalPermission>();
            }

            // The stored array itself is returned, not a copy. Being a fixed-size array, calling
            // Add on it throws.
            return PermissionLookup[role];
        }
    }
}
