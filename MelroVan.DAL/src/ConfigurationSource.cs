/*
 * Configuration source that keeps the caller's DbContext options delegate and, each time the
 * configuration builder builds it, hands that delegate to a new MelroVanConfigurationProvider,
 * which uses it to open the settings database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System;

namespace MelroVan.DAL
{
    public class ConfigurationSource : IConfigurationSource
    {
        private readonly Action<DbContextOptionsBuilder> _optionsAction;


        public ConfigurationSource(Action<DbContextOptionsBuilder> optionsAction)
        {
            _optionsAction = optionsAction;
        }
        public IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            return new MelroVanConfigurationProvider(_optionsAction);
        }
    }
}
