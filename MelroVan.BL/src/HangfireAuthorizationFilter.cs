using Hangfire.Annotations;
using Hangfire.Dashboard;
using MelroVan.BL.Security;

namespace MelroVan.BL
{
    public class HangfireAuthorizationFilter : IDashboardAuthorizationFilter
    {
        public bool Authorize([NotNull] DashboardContext context)
        {
            var __ = context.Request.RemoteIpAddress;
            if (__ == "127.0.0.1" || __ == "::1" || !string.IsNullOrEmpty(__) && __ == context.Request.LocalIpAddress) return true;
            return context.GetHttpContext().User.IsInRole(RoleNames.Admin);
        }
    }
}
