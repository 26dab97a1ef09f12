/*
 * Admits Hangfire dashboard requests from the local machine, and any other request only when the
 * user is in the admin role.
 */
using Hangfire.Annotations;
using Hangfire.Dashboard;
using MelroVan.BL.Security;

namespace MelroVan.BL
{
    public class HangfireAuthorizationFilter : IDashboardAuthorizationFilter
    {
        public bool Authorize([NotNull] DashboardContext context)
        {
            var remoteIpAddress = context.Request.RemoteIpAddress;
            // Matches loopback IPv4 or IPv6, or a non-empty remote address equal to the local one.
            if (remoteIpAddress == "127.0.0.1" || remoteIpAddress == "::1" || !string.IsNullOrEmpty(remoteIpAddress) && remoteIpAddress == context.Request.LocalIpAddress) return true;
            return context.GetHttpContext().User.IsInRole(RoleNames.Admin);
        }
    }
}
