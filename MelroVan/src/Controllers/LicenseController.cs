/*
 * Web API for the application license under the api/License route, open only to the __admin and
 * __demo roles. Reads return the stored license with the user count, attributes and features. A
 * license can be applied directly as a key, or fetched from the subscription service using the
 * subscription credentials and this machine's host name and then applied through the same path.
 * Subscription credentials are stored only after the fetched license validates and is saved.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MelroVan.DAL;
using MelroVan.Interfaces;
using MelroVan.Services;
using MelroVan.Infrastructure;
using MelroVan.ViewModels.AdminViewModels;
using System;
using System.Linq;
using System.Net;
using MelroVan.DAL.Models;

namespace MelroVan.Controllers
{
    [Route("api/[controller]")]
    [Authorize(Roles = "__admin,__demo")]
    public class LicenseController : Controller
    {
        private readonly IUnitOfWork uow;
        private readonly ILicenseService licenseService;
        private readonly IConfigurationRoot configuration;
        private readonly ISubscriptionService subscriptionService;
        private readonly UserManager<ApplicationUser> userManager;
        private readonly ILogger logger;

        public LicenseController(IUnitOfWork uow, ILicenseService licenseService, UserManager<ApplicationUser> userManager, IConfigurationRoot configuration, ILoggerFactory loggerFactory, ISubscriptionService subscriptionService)
        {
            this.uow = uow;
            this.licenseService = licenseService;
            this.userManager = userManager;
            this.configuration = configuration;
            this.subscriptionService = subscriptionService;
            this.logger = loggerFactory.CreateLogger<LicenseController>();
        }
 

        /// <summary>
        /// With no license stored, an empty view model is returned. Otherwise the active user count
        /// covers every user in the user manager, and missing attributes or features become empty
        /// dictionaries.
        /// </summary>
        [HttpGet]
        public LicenseInfoViewModel GetCurrentLicense()
        {
            var license = licenseService.GetCurrentLicense();
            if (license == null)
            {
                return new LicenseInfoViewModel() { };
            }
            var result = new LicenseInfoViewModel()
            {
                NumberOfActiveUsers = userManager.Users.Count(),
                License = license,
                AdditionalAttributes = license.AdditionalAttributes?.GetAll() ?? new System.Collections.Generic.Dictionary<string,string>(),
                Features =  license.ProductFeatures?.GetAll() ?? new System.Collections.Generic.Dictionary<string,string>()
            };
            return result;
        }

        [HttpPost]
        [Route("subscription")]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public ApplySettingsResponse ApplySubscription([FromBody] SubscriptionInfoViewModel subscription)
        {
            try
            {
                // Resolves this host's DNS name to send along with the credentials; a DNS failure
                // lands in the catch like any retrieval error.
                var host = Dns.GetHostEntry(Dns.GetHostName()).HostName;
                var escapedLicense = subscriptionService.RetrieveLicense(subscription.SubscriptionKey, subscription.Email, subscription.SubscriptionPassword, host);
                // Delegates to ApplyLicense, so the fetched key is validated and saved exactly
                // like a manually entered one.
                var response = ApplyLicense(new LicenseViewModel() { Key = escapedLicense });
                if (response.IsSuccess)
                {
                    licenseService.SaveLicenseSetting(SettingKeys.SubscriptionEmail, subscription.Email);
                    licenseService.SaveLicenseSetting(SettingKeys.SubscriptionKey, subscription.SubscriptionKey);
                    // The password is stored with encryption requested; the email and key are
                    // stored as given.
                    licenseService.SaveLicenseSetting(SettingKeys.SubscriptionPassword, subscription.SubscriptionPassword, isEncrypted: true);
                }
                return response;
            }
            catch (Exception ex)
            {
                // Only the message is logged and echoed back. If saving the credentials fails
                // after the license was saved, the response reports failure while the new license
                // stays stored.
                logger.LogError(ex.Message);
                return new ApplySettingsResponse(false)
                {
                    ErrorMessage = "An error has occured during license retrieval: " + ex.Message
                };
            }
        }

        /// <summary>
        /// With no route template of its own, this action answers POST on the controller route
        /// itself, while ApplySubscription sits at the subscription sub-path.
        /// </summary>
        [HttpPost]
        [ServiceFilter(typeof(RestrictInDemoModeFilter))]
        public ApplySettingsResponse ApplyLicense([FromBody] LicenseViewModel licenseModel)
        {
            string escapedLicense = licenseModel.Key;
            // An invalid key returns a failure and leaves the stored license unchanged.
            if (!licenseService.ValidateLicense(licenseModel.Key))
            {
                return new ApplySettingsResponse(false)
                {
                    ErrorMessage = "Invalid license."
                };
            }

            licenseService.SaveLicenseSetting(SettingKeys.License, escapedLicense);

            return new ApplySettingsResponse(true);

        }

    }




}
