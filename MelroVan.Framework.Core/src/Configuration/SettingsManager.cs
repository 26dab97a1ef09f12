/*
 * Reads app settings and configuration sections from the application's configuration through
 * ConfigurationManager on every call, without caching the results.
 */
using System.Configuration;
using System.Diagnostics.CodeAnalysis;

namespace MelroVan.Framework.Core.Configuration
{
    [ExcludeFromCodeCoverage]
    public class SettingsManager: ISettingsManager
    {
        public string GetSetting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        public string GetSettingOrDefault(string key, string defaultValue)
        {
            // Falls back only when the key is absent, which makes AppSettings return null. An
            // empty value is returned as it is.
            return GetSetting(key) ?? defaultValue;
        }

        public TSection GetSection<TSection>(string sectionName)
           where TSection : ConfigurationSection
        {
            // A missing section yields null. A section of a different type makes the cast throw
            // InvalidCastException.
            return (TSection)ConfigurationManager.GetSection(sectionName);
        }

        public object GetSection(string sectionName)
        {
            return ConfigurationManager.GetSection(sectionName);
        }
    }
}
