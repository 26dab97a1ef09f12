using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Collections.Specialized;

namespace MelroVan.Framework.Core.Configuration
{
    /// <summary>
    /// Extension methods for any settings manager
    /// </summary>
    public static class SettingsManagerExtensions
    {
        /// <summary>
        /// Retrieves the key/value pair for cacheSettings section
        /// </summary>
        /// <param name="settingsManager">Service implementing the settings interface</param>
        /// <returns>Key/value pair representing the cacheProfile configuration</returns>
        public static IDictionary<string, int> GetCacheProfile(this ISettingsManager settingsManager)
        {
            var config = (NameValueCollection)settingsManager.GetSection("cacheSettings");

            // Every value must parse as an int, or FormatException is thrown; a missing section
            // throws on the cast.
            return config.AllKeys.ToDictionary(s => s, s => int.Parse(config[s]));
        }

        /// <summary>
        /// Retreives a boolean value from the underling settings manager.
        /// </summary>
        /// <param name="settingsManager">Service implementing the settings interface</param>
        /// <param name="key">Key to read from the settings</param>
        /// <exception cref="System.FormatException">Thrown when it cannot parse the value</exception>
        /// <returns>The value from the settings as a boolean</returns>
        public static bool GetSettingAsBool(this ISettingsManager settingsManager, string key)
        {
            // A missing key passes null to the parser and throws ArgumentNullException, not
            // FormatException.
            return bool.Parse(settingsManager.GetSetting(key));
        }

        /// <summary>
        /// Retreives an int value from the underling settings manager.
        /// </summary>
        /// <param name="settingsManager">Service implementing the settings interface</param>
        /// <param name="key">Key to read from the settings</param>
        /// <exception cref="System.FormatException">Thrown when it cannot parse the value</exception>
        /// <returns>The value from the settings as an integer</returns>
        public static int GetSettingAsInt(this ISettingsManager settingsManager, string key)
        {
            return int.Parse(settingsManager.GetSetting(key));
        }

        /// <summary>
        /// Retreives a decimal value from the underling settings manager.
        /// </summary>
        /// <param name="settingsManager">Service implementing the settings interface</param>
        /// <param name="key">Key to read from the settings</param>
        /// <exception cref="System.FormatException">Thrown when it cannot parse the value</exception>
        /// <returns>The value from the settings as a decimal</returns>
        public static decimal GetSettingAsDecimal(this ISettingsManager settingsManager, string key)
        {
            // Parses with the current culture, so the decimal separator depends on the thread's
            // culture.
            return decimal.Parse(settingsManager.GetSetting(key));
        }

        /// <summary>
        /// Get the access token expiration time
        /// </summary>
        /// <param name="settingsManager">Service implementing the settings interface</param>
        /// <returns>Timespan representing the setting value</returns>
        public static TimeSpan GetAccessTokenExp(this ISettingsManager settingsManager)
        {
            // The setting holds minutes, so a value of 30 gives a 30-minute lifetime.
            var minutes = settingsManager.GetSettingAsInt("Auth.AccessToken.Expire");
            return TimeSpan.FromMinutes(minutes);
        }

        /// <summary>
        /// Get the refresh token expiration tiem
        /// </summary>
        /// <param name="settingsManager"></param>
        /// <returns></returns>
        public static TimeSpan GetRefreshTokenExp(this ISettingsManager settingsManager)
        {
            var minutes = settingsManager.GetSettingAsInt("Auth.RefreshToken.Expire");
            return TimeSpan.FromMinutes(minutes);
        }

        /// <summary>
        /// Get the one time token expiration tiem
        /// </summary>
        /// <param name="settingsManager"></param>
        /// <returns></returns>
        public static TimeSpan GetOneTimeTokenExp(this ISettingsManager settingsManager)
        {
            var minutes = settingsManager.GetSettingAsInt("Auth.OneTimeToken.Expire");
            return TimeSpan.FromMinutes(minutes);
        }

        /// <summary>
        /// Get the default timeout for calls to Trading Platform.
        /// </summary>
        /// <param name="settingsManager"></param>
        /// <returns></returns>
        public static TimeSpan GetDefaultTradingPaltformHttpTimeout(this ISettingsManager settingsManager)
        {
            // This setting is in seconds, unlike the token settings, which are in minutes.
            int seconds = settingsManager.GetSettingAsInt("TradingPaltform.Http.Timeout");
            return TimeSpan.FromSeconds(seconds);
        }

        public static TimeSpan GetEmailValidationExp(this ISettingsManager settingsManager)
        {
            // Fixed at two days; it reads no setting.
            return TimeSpan.FromDays(2);
        }

        public static string GetMelroVanConnectionString(this ISettingsManager settingsManager)
        {
            // Throws NullReferenceException when no "MelroVan" connection string is configured.
            return settingsManager.GetSection<ConnectionStringsSection>("connectionStrings").ConnectionStrings["MelroVan"]
                .ConnectionString;
        }
    }
}
