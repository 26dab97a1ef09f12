/*
 * Reads configuration: single settings by key, with or without a fallback default, and sections
 * either typed as a ConfigurationSection subtype or as object.
 */
using System.Configuration;

namespace MelroVan.Framework.Core.Configuration
{
    public interface ISettingsManager
    {
        string GetSetting(string key);
        TSection GetSection<TSection>(string sectionName) where TSection : ConfigurationSection;
        object GetSection(string sectionName);
        string GetSettingOrDefault(string key, string defaultValue);
    }
}
