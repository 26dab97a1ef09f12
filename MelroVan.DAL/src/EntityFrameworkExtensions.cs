/*
 * Adds the database-backed settings source to a configuration builder; if registering it throws,
 * the exception message is logged as fatal through the global Serilog logger.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using System;

namespace MelroVan.DAL
{
    public static class EntityFrameworkExtensions
    {
        public static IConfigurationBuilder AddMelroVanConfig(this IConfigurationBuilder builder, Action<DbContextOptionsBuilder> setup)
        {
            try
            {
                return builder.Add(new ConfigurationSource(setup));
            }
            catch (Exception ex)
            {
                Serilog.Log.Logger.Fatal(ex.Message);
                // A bare throw rethrows with the original stack trace intact.
                throw;
            }
        }
    }
}
