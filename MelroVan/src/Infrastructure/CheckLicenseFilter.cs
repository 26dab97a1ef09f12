/*
 * Action filter that stops a request with a LicenseException unless the stored license passes a
 * chain of checks. The license must exist and validate. If it has a Server attribute, it must
 * match this host. A trial must not run on a SQL Server database. The user's rank must fit the
 * licensed user count. When the filter carries a feature name, that feature must be licensed. The
 * license setting is read through the memory cache entry "license", which
 * LicenseService.SaveLicenseSetting evicts when it saves a new license.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using MelroVan.Configuration;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.Interfaces;
using MelroVan.Services;
using System;
using System.Linq;
using System.Net;

namespace MelroVan.Infrastructure
{
    public class CheckLicenseFilter : ActionFilterAttribute
    {
        /// <summary>
        /// Feature name to require. Null or empty skips the feature check, and trial licenses skip
        /// it whatever its value.
        /// </summary>
        private readonly string feature;
        private readonly IMemoryCache memoryCache;
        private readonly IUnitOfWork uow;
        private readonly ILicenseService licenseService;
        private readonly UserManager<ApplicationUser> userManager;
        private readonly IOptions<SystemSettings> systemSettings;

        public CheckLicenseFilter(IUnitOfWork uow, ILicenseService licenseService, UserManager<ApplicationUser> userManager, IOptions<SystemSettings> systemSettings, IMemoryCache memoryCache, string feature = null)
        {
            this.feature = feature;
            this.memoryCache = memoryCache;
            this.uow = uow;
            this.licenseService = licenseService;
            this.userManager = userManager;
            this.systemSettings = systemSettings;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            base.OnActionExecuting(context);

            // The user named admin, compared ignoring case, skips every check except on the
            // GetReport action.
            if (context.HttpContext.User.Identity.Name.ToLower() == "admin" && context.RouteData?.Values?["action"]?.ToString() != "GetReport")
                return;

            // PERF: memory cache
            var license = this.memoryCache.GetOrCreate("license", cacheEntry =>
            {
                // GetOrCreate stores whatever the factory returns, including null, and no expiry
                // is set here. A missing license therefore stays cached until the "license" entry
                // is removed.
                return uow.Repository.Get<Setting>(x => x.Key == SettingKeys.License).SingleOrDefault();
            });

            if (license == null || string.IsNullOrWhiteSpace(license.Value))
                throw new LicenseException("The license is missing. Please add a valid trial or full license in <a href='/admin#license'>Configuration / License section</a>.");

            // ValidateLicense returns false for an unreadable key, an expired license or a bad
            // signature.
            bool validLicense = licenseService.ValidateLicense(license.Value);
            if (!validLicense)
                throw new LicenseException("Invalid or expired license. Please add a valid trial or full license in <a href='/admin#license'>Configuration / License section</a>.");

            // GetLicense validates again by default before loading, so expiry and signature are
            // checked twice per request.
            Portable.Licensing.License appLicense = licenseService.GetLicense(license.Value);
            // This is the machine's name as resolved through DNS. A license without a Server
            // attribute is not tied to a host; otherwise the names must match ignoring case.
            string hostname = Dns.GetHostEntry(Dns.GetHostName()).HostName;
            if (appLicense.AdditionalAttributes != null && appLicense.AdditionalAttributes.Contains("Server") && appLicense.AdditionalAttributes.Get("Server").ToLower() != hostname.ToLower())
            {
                throw new LicenseException("The license is linked to host " + appLicense.AdditionalAttributes.Get("Server") + " and the current host is " + hostname + ". If you have transferred your MelroVan server to another host, please contact MelroVan Support to change your license or purchase an additional license.");
            }

            // check if product type matches current license (e.g. no stripped down external db support in trial)
            if (appLicense.Type == Portable.Licensing.LicenseType.Trial && this.systemSettings.Value.DatabaseType?.ToLower() == "sqlserver")
                throw new LicenseException("External MelroVan database is not supported under the trial license.");
            
            // check if user exceeds licensed users limit
            int position = userManager.Users.OrderBy(x => x.Created).ThenBy(x => x.Id).ToList().TakeWhile(x => x.UserName != context.HttpContext.User.Identity.Name).Count() + 1;
            // position is the 1-based rank of the current user among all users ordered by Created,
            // then Id. An unknown user name counts every user and gets count plus one. Quantity 0
            // means no limit. With Quantity 3, users ranked 1 and 2 pass, and rank 3 onward is
            // rejected.
            if (appLicense.Quantity != 0 && appLicense.Quantity <= position)
                throw new LicenseException("The limit of licensed users exceeded. Consider upgrading your license to the next tier.");

            // A feature passes only when its lowercased name is a key in ProductFeatures and the
            // stored value is anything other than "false", compared ignoring case.
            if (appLicense.Type != Portable.Licensing.LicenseType.Trial && !string.IsNullOrEmpty(feature))
            {
                // check that the requested feature is licensed
                if (!(appLicense.ProductFeatures.Contains(feature.ToLower()) && appLicense.ProductFeatures.Get(feature)?.ToLower() != "false"))
                    throw new LicenseException($"Feature \"{feature}\" is not supported by the current license.");
            }
        }
    }
}
