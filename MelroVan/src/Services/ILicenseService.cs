namespace MelroVan.Services
{
    /// <summary>
    /// Licence validation, loading, storage and scheduled renewal.
    /// </summary>
    public interface ILicenseService
    {
        /// <summary>
        /// Validates license by key and exipration date
        /// </summary>
        /// <param name="key">License key</param>
        /// <returns>True if license is valid</returns>
        bool ValidateLicense(string key);

        /// <summary>
        /// Logs errors and never throws.
        /// </summary>
        void CheckLicenseBySubscription();

        /// <summary>
        /// Returns null when validation fails; when validate is false, a bad key throws.
        /// </summary>
        Portable.Licensing.License GetLicense(string licenseKey, bool validate = true);

        /// <summary>
        /// Also updates in-memory configuration and clears the cached "license" entry.
        /// </summary>
        void SaveLicenseSetting(string key, string value, bool isEncrypted = false);

        /// <summary>
        /// Gets current MelroVan license associated in /appsettings.json
        /// </summary>
        /// <returns></returns>
        Portable.Licensing.License GetCurrentLicense();

        /// <summary>
        /// Queues an immediate check and a daily recurring one.
        /// </summary>
        void Schedule();
    }
}
