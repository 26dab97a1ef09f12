/*
 * Maps a request host name to a tenant through a process-wide cache, and a null result is cached
 * as well. The tenant table is queried only when the current license has the Tenants feature and
 * the host is not yet cached. Passing flushCache drops the host's entry first, forcing a fresh
 * lookup.
 */
using Microsoft.Extensions.Configuration;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelroVan.Services
{
    public class TenantService : ITenantService
    {
        private readonly IUnitOfWork uow;
        private readonly ILicenseService licenseService;
        private readonly IConfigurationRoot configuration;

        public TenantService(IUnitOfWork uow, ILicenseService licenseService, IConfigurationRoot configuration)
        {
            this.uow = uow;
            this.licenseService = licenseService;
            this.configuration = configuration;
        }

        /// <summary>
        /// Static, so all instances share it. A null value records that a host has no tenant.
        /// </summary>
        private static ConcurrentDictionary<string, Tenant> tenantsCache = new ConcurrentDictionary<string, Tenant>();
        private static object locker = new object();
        /// <summary>
        /// Gets current tenant based on @hostname
        /// </summary>
        /// <param name="hostname">Request hostname</param>
        /// <returns></returns>
        public Tenant GetCurrentTenant(string hostname, bool flushCache = false)
        {
            Tenant tenant;

            if (flushCache)
                tenantsCache.TryRemove(hostname, out tenant);

            // A cached null is also a hit, so a host without a tenant is not queried again until
            // flushed.
            if (tenantsCache.TryGetValue(hostname, out tenant))
                return tenant;
            
            // if license is not multi-tenant, return null
            bool isMultiTenant = this.licenseService.GetCurrentLicense()?.ProductFeatures?.Contains("Tenants") == true;
            // The result is cached as null even under a single-tenant license. A later license
            // change shows up only after a flush.
            if (!isMultiTenant)
            {
                tenantsCache.TryAdd(hostname, null);
                return null;
            }

            // Two threads can still miss together and both query. TryAdd keeps whichever result
            // was stored first.
            lock (locker)
            {
                // The longest pattern is tried first, so the most specific one wins. For host
                // "a.example", patterns "a.example" and "example" both match, because IsMatch is
                // unanchored. The 9-character one is chosen. Deleted tenants and blank patterns
                // are filtered in memory after ToList.
                tenant = this.uow.Repository
                    .GetAll<Tenant>()
                    .OrderByDescending(x => x.HostnamePattern?.Length)
                    .ToList()
                    .FirstOrDefault(x => !x.IsDeleted && !string.IsNullOrWhiteSpace(x.HostnamePattern) && Regex.IsMatch(hostname, x.HostnamePattern));

                tenantsCache.TryAdd(hostname, tenant);
                return tenant;
            }
        }
    }
}
