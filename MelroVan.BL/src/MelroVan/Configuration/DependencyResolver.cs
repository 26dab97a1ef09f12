/*
 * Exposes a shared service provider and configuration root through static settable properties.
 */
using Microsoft.Extensions.Configuration;
using System;

namespace MelroVan.Configuration
{
    public static class DependencyResolver
    {
        /// <summary>
        /// Stays null until some code assigns it, so readers must run afterwards.
        /// </summary>
        public static IServiceProvider Current { get; set; }
        public static IConfigurationRoot Configuration { get; set; }
    }
}
