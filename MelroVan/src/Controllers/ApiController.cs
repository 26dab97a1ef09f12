/*
 * Serves small JSON endpoints that echo the caller's claims to admins, redirect after sign-in to
 * local or same-host addresses, compare a supplied version with the running assembly's version,
 * and list a user's permissions on a report found by its title. GetPermissions looks up the report
 * through the unit of work and passes its id to GetPermissionsByReportId. That method builds the
 * user from the current identity and asks the access control service for the user's ACL. Both
 * permission paths copy the request's origin header back as Access-Control-Allow-Origin when the
 * header is present.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MelroVan.BL.Services;
using Microsoft.AspNetCore.Authentication;
using System.Linq;
using System.Threading.Tasks;
using MelroVan.Infrastructure;
using MelroVan.DAL;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Authorization;
using MelroVan.DAL.Models;
using Microsoft.AspNetCore.Identity;

namespace MelroVan.Controllers
{
    public class ApiController : Controller
    {
        private readonly IAccessControlService accessControlService;
        private readonly IUnitOfWork _uow;
    private readonly UserManager<ApplicationUser> userManager;
    public ApiController(IAccessControlService accessControlService, IUnitOfWork uow,
    UserManager<ApplicationUser> userManager) : base()
    {
      this.accessControlService = accessControlService;
      _uow = uow;
      this.userManager = userManager;
    }

    /// <summary>
    /// Only bearer-authenticated callers in the __admin role reach this action, and each of their
    /// claims is returned as a type/value pair.
    /// </summary>
    [Authorize(AuthenticationSchemes="Bearer", Roles="__admin")]
    [Route("api/Test")]
    public IActionResult Test()
    {
      return new JsonResult(User.Claims.Select(c => new { c.Type, c.Value }));
    }
    [Authorize]
    [Route("api/Auth")]
    public RedirectResult Auth(string redirectUrl)
    {
      string dest = redirectUrl;
      // An explicit redirectUrl wins, and the Referer header is used only when redirectUrl is
      // blank.
      if (string.IsNullOrWhiteSpace(dest))
      {
        dest = Request.Headers["Referer"].ToString();
      }
      if (!string.IsNullOrWhiteSpace(dest) && (Url.IsLocalUrl(dest) || IsSameHostUrl(dest)))
        return Redirect(dest);
      return null;
    }

    /// <summary>
    /// Accepts only absolute http or https URLs whose authority, meaning the host plus any
    /// non-default port, equals the request's Host value, ignoring case.
    /// </summary>
    private bool IsSameHostUrl(string url)
    {
      return Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        && string.Equals(uri.Authority, Request.Host.Value, StringComparison.OrdinalIgnoreCase);
    }

    [HttpGet("api/CompareVersions/{serverVersion}")]
    public ActionResult CompareVersions(string serverVersion)
    {
      bool result = false;
      Version ServerVersion = new Version(serverVersion);
      Version CurrentVersion = System.Reflection.Assembly.GetExecutingAssembly()
                                                                 .GetName()
                                                                 .Version;
      result = ServerVersion.CompareTo(CurrentVersion) > 0;
      return new JsonNetResult() { Data = new { result = result } };
    }
    [HttpGet("api/GetPermissions")]
    public async Task<ActionResult> GetPermissions(string reportName)
    {
      // Matches the title exactly and loads the report's ACEs with it; SingleOrDefault throws if
      // more than one report has that title.
      Report reportRecord = _uow.Repository.Get<Report>(
                      r => r.Title == reportName,
                      r => r.ReportAces
                  ).SingleOrDefault();

      // An unknown title gives an empty JSON array rather than an error.
      if (reportRecord == null)
      {
        if(!string.IsNullOrEmpty(Request.Headers["origin"]))
          Response.Headers.Add("Access-Control-Allow-Origin", Request.Headers["origin"]);
        JsonNetResult jsonNetResult = new JsonNetResult();
        jsonNetResult.Data = new string[] { };
        return jsonNetResult;
      }
      else
        return await GetPermissionsByReportId(reportRecord.Id);
    }

    private async Task<ActionResult> GetPermissionsByReportId(long reportId)
    {
      var user = await accessControlService.CreateUserFromIdentity(HttpContext.User.Identity);
      // The ACL is fetched for this report and user, then narrowed again to the permissions for
      // the same report and user.
      var result = (await accessControlService.GetReportAclForUser(reportId, user.Name))

              .GetPermissions(reportId, user.Name)
              .Select(x => x.Permission);
      Response.Headers.Add("UserName", user.Name.Split('\\').Last());
      if (!string.IsNullOrEmpty(Request.Headers["origin"]))
        Response.Headers.Add("Access-Control-Allow-Origin", Request.Headers["origin"]);
      // Distinct makes each permission appear once in the JSON array.
      return new JsonNetResult
      {
        Data = result
        .Distinct()
          .Select(x => x)
      };
    } 
  }
}
