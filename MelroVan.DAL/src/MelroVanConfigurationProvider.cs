using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System;
using System.Linq;

namespace MelroVan.DAL
{  
    /// <summary>
    /// Configuration provider whose key/value pairs come from the Setting table.
    /// </summary>
    public class MelroVanConfigurationProvider : ConfigurationProvider
    {
        private Action<DbContextOptionsBuilder> OptionsAction { get; }

        public MelroVanConfigurationProvider(Action<DbContextOptionsBuilder> optionsAction)
        {
            OptionsAction = optionsAction;
        }

        public override void Load()
        {
            var builder = new DbContextOptionsBuilder<ConfigurationContext>();

            // Applies the caller's setup (provider, connection string) to a fresh options builder
            // on every load.
            OptionsAction(builder);

            using (var context = new ConfigurationContext(builder.Options))
            {
                // Replaces all loaded data at once; a tenant's copy of a setting is keyed
                // "Key:tenantId", as GetSetting reads it.
                Data = context.Setting.ToDictionary(c => c.TenantId == null ? c.Key : c.Key + ":" + c.TenantId, c => c.Value);
            }
        }
    }
}
