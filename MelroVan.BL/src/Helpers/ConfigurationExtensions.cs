/*
 * Reads a configuration value for the current tenant. When CurrentTenantId is nonzero, the key
 * gets a ":tenantId" suffix, and logo and favicon values get a "tenantId/" prefix.
 */
using System;
using Microsoft.Extensions.Configuration;
using MelroVan.Interfaces;

namespace MelroVan.BL.Helpers
{
    public static class ConfigurationExtensions
    {
        public static string GetSetting(this IConfigurationRoot config, string key)
        {
            var tenantId = Convert.ToInt64(config["CurrentTenantId"]??"0"); // Don't use type dynamic
            // With tenant 5, key DateFormat reads "DateFormat:5", and the plain key is not tried
            // as a fallback.
            var value = config[key + (tenantId == 0 ? "" : ":" + tenantId)];

            if ((tenantId != 0))
            {
                if (key == SettingKeys.LogoImage || key == SettingKeys.FaviconImage)
                {
                    value = tenantId + "/" + value;
                }
            }

            return value;
        }
    }
}
