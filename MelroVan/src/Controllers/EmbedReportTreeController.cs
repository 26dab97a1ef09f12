/*
 * Exposes the report tree actions of ReportTreeController to bearer-token callers; all behaviour
 * is inherited, and the constructor only forwards its services to the base.
 */
using Microsoft.AspNetCore.Authorization;
using MelroVan.BL;
using MelroVan.BL.Audit;
using MelroVan.BL.Services;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.Infrastructure;
using MelroVan.ViewModels;

namespace MelroVan.Controllers
{
    [Authorize(AuthenticationSchemes = "Bearer")]
    public class EmbedReportTreeController : ReportTreeController
    {
        public EmbedReportTreeController(IReportTreeNodeService reportTreeNodeService, IReportService reportService, ISchedulerService schedulerService,
             IAccessControlService accessControlService) : base(reportTreeNodeService, reportService, schedulerService, accessControlService)
        {
        }
    }
}
