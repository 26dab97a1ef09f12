using Hangfire.Annotations;
using Hangfire.Dashboard;

namespace MelroVan.BL
{
    public class HangfireAuthorizationFilter : IDashboardAuthorizationFilter
    {
        public bool Authorize([NotNull] DashboardContext context)
        {
            var __ = context.Request.RemoteIpAddress;
            return true;
        }
    }
}
