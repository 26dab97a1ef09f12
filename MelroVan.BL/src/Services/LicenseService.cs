/*
 * Parses license keys with Portable.Licensing and checks them against a public key embedded in the
 * code. ValidateLicense calls GetLicense first, so a key that cannot be parsed is logged there and
 * gives false. Problems found during validation are logged together with the key and their
 * resolution hints.
 */
using Microsoft.Extensions.Logging;
using Portable.Licensing;
using System;
using System.Linq;

namespace MelroVan.BL.Services
{
    public class LicenseService : ILicenseService
    {
        private readonly ILogger<LicenseService> _logger;

        public LicenseService(ILogger<LicenseService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// NOTE: on validation failure, the reasons are logged
        /// </summary>
        public bool ValidateLicense(string key)
        {
            var license = GetLicense(key);
            if (license is null) return false;

            var publicKey =
               "MIIBKjCB4wYHKoZIzj0CATCB1wIBATAsBgcqhkjOPQEBAiEA/////wAAAAEAAAAAAAAAAAAAAAD///////////////8wWwQg/////wAAAAEAAAAAAAAAAAAAAAD///////////////wEIFrGNdiqOpPns+u9VXaYhrxlHQawzFOw9jvOPD4n0mBLAxUAxJ02CIbnBJNqZnjhE50mt4GffpAEIQNrF9Hy4SxCR/i85uVjpEDydwN9gS3rM6D0oTlF2JjClgIhAP////8AAAAA//////////+85vqtpxeehPO5ysL8YyVRAgEBA0IABFbx/tHZzJdZ9t+A2OTxITmALyVVpJAlR3/N/Evv3hY69XKFcSL4WmuXE+2ca7Bx0vLMOLZq1k57/P1qAhibfG8=";
            // Runs the signature check and the license validity checks together, and ToList
            // gathers every failure so the log and the result use the same list.
            var failures = license.Validate()
                       .Signature(publicKey)
                       .AssertValidLicense().ToList();

            if (failures.Any())
                _logger.LogError($"Cannot validate license key {key} due to validation failures: {string.Join(", ", failures.Select(x => $"{x.Message} {x.HowToResolve}"))}");

            // An empty failure list gives true, and a failure whose Message is null does not count
            // against the license.
            return failures.All(x => x.Message == null);
        }

        public License GetLicense(string licenseKey)
        {
            try
            {
                return License.Load(licenseKey);
            }
            catch (Exception ex)
            {
                // Any exception from parsing is logged here, and the method returns null instead
                // of throwing.
                _logger.LogError("Cannot load license key {0}. Error message: {1}", licenseKey, ex.Message);
                return null;
            }
        }


    }
}
