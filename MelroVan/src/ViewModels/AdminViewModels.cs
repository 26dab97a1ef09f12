/*
 * Data shapes for the admin pages: a success flag with error text for settings calls, and the
 * fields of the data source, user, licence and subscription forms. Only ApplySettingsResponse has
 * a constructor. Its ErrorMessage and ExtraDetails stay null until set.
 */
using System.Collections.Generic;

namespace MelroVan.ViewModels.AdminViewModels
{
    /// <summary>
    /// The answer of an admin API call.
    /// </summary>
    public class ApplySettingsResponse
    {
        /// <summary>
        /// There is no parameterless constructor, so each response is created with its outcome
        /// stated.
        /// </summary>
        public ApplySettingsResponse(bool isSuccess)
        {
            this.IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public string ExtraDetails { get; set; }
    }

    public class DatasourceViewModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Provider { get; set; }
        public bool IsEncrypted { get; set; }
        public bool IsAdvancedMode { get; set; }
        public Dictionary<string, string> ParsedValues { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class UserViewModel
    {
        public string Id { get; set; }
        public string UserName { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Password and PasswordConfirmation are plain strings, and nothing in this class checks
        /// that they match.
        /// </summary>
        public string Password { get; set; }
        public string PasswordConfirmation { get; set; }
        public IEnumerable<string> Roles { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsDemo { get; set; }
        public bool IsDeveloper { get; set; }
        public bool IsViewAny { get; set; }
        public bool IsRunAny { get; set; }
        public bool IsLockedOut { get; set; }
    }

    public class LicenseInfoViewModel
    {
        public int NumberOfActiveUsers { get; set; }
        /// <summary>
        /// Holds the parsed Portable.Licensing licence itself, so its expiry, quantity and customer
        /// reach the view unchanged.
        /// </summary>
        public Portable.Licensing.License License { get; set; }
        /// <summary>
        /// Plain dictionaries, the shape that LicenseAttributes.GetAll returns.
        /// </summary>
        public IDictionary<string, string> AdditionalAttributes { get; set; }
        public IDictionary<string, string> Features { get; set; }
    }

    public class LicenseViewModel
    {
        public string Key { get; set; }
    }

    public class SubscriptionInfoViewModel
    {
        public string SubscriptionKey { get; set; }
        public string Email { get; set; }
        public string SubscriptionPassword { get; set; }
    }
}
