/*
 * Loads, validates and stores signed licenses with Portable.Licensing and keeps them current from
 * a subscription service. ValidateLicense is called by GetLicense by default, by GetCurrentLicense
 * through it, and by the subscription check. Schedule queues CheckLicenseBySubscription with
 * Hangfire. That job fetches a license using stored subscription settings, validates it and passes
 * it to SaveLicenseSetting. SaveLicenseSetting writes the database setting and mirrors the value
 * into the in-memory configuration read by GetCurrentLicense. It also evicts the cached "license"
 * entry read by CheckLicenseFilter.
 */
using Hangfire;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Portable.Licensing;
using Portable.Licensing.Validation;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.Interfaces;
using System;
using System.Linq;
using System.Net;

namespace MelroVan.Services
{
    public class LicenseService : ILicenseService
    {
        private readonly ILogger<LicenseService> logger;
        private readonly IConfigurationRoot configuration;
        private readonly ISubscriptionService subscriptionService;

        private readonly IUnitOfWork uow;
        private readonly IMemoryCache memoryCache;

        /// <summary>
        /// Protect and Unprotect round-trip only between protectors created with the same purpose
        /// string. This one encrypts and decrypts setting values.
        /// </summary>
        private readonly IDataProtector protector;

        public LicenseService(ILogger<LicenseService> logger, IConfigurationRoot configuration, ISubscriptionService subscriptionService, IUnitOfWork uow, IMemoryCache memoryCache, IDataProtectionProvider dpProvider)
        {
            this.configuration = configuration;
            this.subscriptionService = subscriptionService;
            this.uow = uow;
            this.memoryCache = memoryCache;
            this.logger = logger;

            protector = dpProvider.CreateProtector("MelroVan.Controllers.SettingsController");
        }
        /// <summary>
        /// Returns false instead of throwing: a load failure is logged and reported as invalid, and
        /// so is any failed expiry or signature check.
        /// </summary>
        public bool ValidateLicense(string key)
        {
            Portable.Licensing.License license;
            try
            {
                license = Portable.Licensing.License.Load(key);
            }
            catch (Exception ex)
            {
                this.logger.LogError("Cannot load license key. Error message: {0}", ex.Message);
                return false;
            }

            // The signature must verify against this embedded public key, so a license signed with
            // any other key fails.
            string publicKey = "MIIBKjCB4wYHKoZIzj0CATCB1wIBATAsBgcqhkjOPQEBAiEA/////wAAAAEAAAAAAAAAAAAAAAD///////////////8wWwQg/////wAAAAEAAAAAAAAAAAAAAAD///////////////wEIFrGNdiqOpPns+u9VXaYhrxlHQawzFOw9jvOPD4n0mBLAxUAxJ02CIbnBJNqZnjhE50mt4GffpAEIQNrF9Hy4SxCR/i85uVjpEDydwN9gS3rM6D0oTlF2JjClgIhAP////8AAAAA//////////+85vqtpxeehPO5ysL8YyVRAgEBA0IABFbx/tHZzJdZ9t+A2OTxITmALyVVpJAlR3/N/Evv3hY69XKFcSL4WmuXE+2ca7Bx0vLMOLZq1k57/P1qAhibfG8=";
            // ToList runs the validation chain once, so the failures can be tested and then joined
            // into the log message.
            var productValiadtionFailures = license.Validate()
                .ExpirationDate()
                .And()
                .Signature(publicKey)
                .AssertValidLicense()
                .ToList();

            if (productValiadtionFailures.Any())
            {
                this.logger.LogError("Cannot validate license key due to validation failures: " + string.Join(", ", productValiadtionFailures.Select(x => x.Message + " " + x.HowToResolve)));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads from configuration through GetLicense, validating; returns null when no licence is
        /// set or when it fails validation or cannot be read.
        /// </summary>
        public License GetCurrentLicense()
        {
            // An empty or missing configured license gives null without touching the validator.
            if (!string.IsNullOrEmpty(this.configuration[SettingKeys.License]))
            {
                var license = GetLicense(this.configuration[SettingKeys.License]);
                // A trial license, once validated, gets five features added under lowercase keys.
                // The feature check in CheckLicenseFilter reads lowercase keys. GetLicense returns
                // null for an invalid license, and the null-conditional skips this block.
                if (license?.Type == LicenseType.Trial && license.ProductFeatures != null)
                {
                    license.ProductFeatures.Add("Api".ToLower(), "true");
                    license.ProductFeatures.Add("Customization".ToLower(), "true");
                    license.ProductFeatures.Add("Embed".ToLower(), "true");
                    license.ProductFeatures.Add("Ldap".ToLower(), "true");
                    license.ProductFeatures.Add("Tenants".ToLower(), "true");
                }

                return license;
            }

            return null;
        }

        /// <summary>
        /// With validate true, an unreadable key is caught inside ValidateLicense and yields null.
        /// Only with validate false can a load error reach the catch below, which logs and
        /// rethrows.
        /// </summary>
        public Portable.Licensing.License GetLicense(string licenseKey, bool validate = true)
        {
            if (validate && !ValidateLicense(licenseKey))
                return null;

            try
            {
                var license = Portable.Licensing.License.Load(licenseKey);
                return license;
            }
            catch (Exception ex)
            {
                this.logger.LogError("Cannot load license key. Error message: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Hangfire runs the check once in the background, then daily at midnight by cron. The
        /// fixed id "CheckLicense" makes repeated calls replace the recurring job instead of adding
        /// another.
        /// </summary>
        public void Schedule()
        {
            // validate license once now
            BackgroundJob.Enqueue(() => CheckLicenseBySubscription());

            // ...and every day afterwards
            RecurringJob.AddOrUpdate("CheckLicense", () => CheckLicenseBySubscription(), "0 0 * * *");
        }

        /// <summary>
        /// Every exception is caught and logged, so a failed check leaves the stored license
        /// unchanged and does not surface as a failed job.
        /// </summary>
        public void CheckLicenseBySubscription()
        {
            try
            {
                var licenseKey = this.uow.Repository.Get<Setting>(x => x.Key == SettingKeys.SubscriptionKey && x.Section == "System").SingleOrDefault()?.Value;
                var email = this.uow.Repository.Get<Setting>(x => x.Key == SettingKeys.SubscriptionEmail && x.Section == "System").SingleOrDefault()?.Value;
                var passSetting = this.uow.Repository.Get<Setting>(x => x.Key == SettingKeys.SubscriptionPassword && x.Section == "System").SingleOrDefault();
                // "== true" treats a missing password setting as not encrypted, so pass becomes
                // null and the next check skips the run.
                var pass = passSetting?.IsEncrypted == true ? protector.Unprotect(passSetting.Value) : passSetting?.Value;

                if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(pass))
                {
                    this.logger.LogDebug("Skipping license check as no SubscriptionKey / SubscriptionEmail / SubscriptionPassword found in the Settings");
                    return;
                }

                // This is the same DNS name that CheckLicenseFilter compares with the license's
                // Server attribute.
                string hostname = Dns.GetHostEntry(Dns.GetHostName()).HostName;

                // https://stackoverflow.com/questions/39677330/how-does-seq-app-licensing-work#40667078
                var license = subscriptionService.RetrieveLicense(licenseKey, email, pass, hostname);
                // Validating before saving keeps a bad response from overwriting the stored
                // license.
                if (!ValidateLicense(license))
                {
                    throw new ApplicationException("Invalid license received from the subscription service");
                }

                // Stored unencrypted, so CheckLicenseFilter and GetCurrentLicense can load it
                // directly.
                SaveLicenseSetting(SettingKeys.License, license);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Error checking license: " + ex.Message);
            }
        }

        /// <summary>
        /// Upserts the setting in the "System" section and encrypts the stored value when
        /// isEncrypted is set. It commits, then updates the configuration and clears the cached
        /// license.
        /// </summary>
        public void SaveLicenseSetting(string key, string value, bool isEncrypted = false)
        {
            var setting = this.uow.Repository.Get<Setting>(x => x.Key == key && x.Section == "System").SingleOrDefault();
            if (setting == null)
            {
                setting = new Setting
                {
                    Key = key,
                    Value = isEncrypted ? this.protector.Protect(value) : value,
                    Section = "System",
                    IsEncrypted = isEncrypted
                };

                this.uow.Repository.Add(setting);
            }
            else
            {
                setting.Value = isEncrypted ? this.protector.Protect(value) : value;
                setting.IsEncrypted = isEncrypted;
                this.uow.Repository.Update(setting);
            }

            // Configuration and cache change only after a successful commit. If Commit throws,
            // both keep the old value.
            this.uow.Commit();

            // save to configuration (in-memory)
            this.configuration[key] = value;

            // reset memory cache
            memoryCache.Remove("license");
        }
    }
}
