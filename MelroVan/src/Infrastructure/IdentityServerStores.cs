/*
 * Answers IdentityServer4's client and resource lookups from the configuration database through EF
 * Core, turning stored entities into IdentityServer4 model objects. ClientStore loads one client
 * with its secrets, grant types and scopes. ResourceStore loads every identity and API resource on
 * each call, and its find methods filter that full set in memory. Queries run without change
 * tracking and the results are new objects, so changing them saves nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IdentityServer4.EntityFramework.DbContexts;
using IdentityServer4.Models;
using IdentityServer4.Stores;
using Microsoft.EntityFrameworkCore;

namespace MelroVan.Infrastructure
{
    /// <summary>
    /// The token service's clients, read from its configuration tables.
    /// </summary>
    public class ClientStore : IClientStore
    {
        private readonly ConfigurationDbContext context;

        public ClientStore(ConfigurationDbContext context)
        {
            this.context = context;
        }

        public async Task<Client> FindClientByIdAsync(string clientId)
        {
            // The Includes load the child collections that the mapping below reads.
            // SingleOrDefaultAsync gives null when no client has this id and throws if two rows
            // share it.
            var client = await context.Clients
                .Include(c => c.ClientSecrets).Include(c => c.AllowedGrantTypes).Include(c => c.AllowedScopes)
                .AsNoTracking().SingleOrDefaultAsync(c => c.ClientId == clientId);
            // Only these settings are copied; every other Client property keeps IdentityServer4's
            // default. Type is set separately because the Secret constructor takes only value,
            // description and expiration.
            return client == null ? null : new Client
            {
                ClientId = client.ClientId,
                ClientName = client.ClientName,
                Enabled = client.Enabled,
                AccessTokenLifetime = client.AccessTokenLifetime,
                ClientSecrets = client.ClientSecrets.Select(s => new Secret(s.Value, s.Description, s.Expiration) { Type = s.Type }).ToList(),
                AllowedGrantTypes = client.AllowedGrantTypes.Select(g => g.GrantType).ToList(),
                AllowedScopes = client.AllowedScopes.Select(s => s.Scope).ToList()
            };
        }
    }

    /// <summary>
    /// The token service's identity and API resources, read from its configuration tables.
    /// </summary>
    public class ResourceStore : IResourceStore
    {
        private readonly ConfigurationDbContext context;

        public ResourceStore(ConfigurationDbContext context)
        {
            this.context = context;
        }

        public async Task<IEnumerable<IdentityResource>> FindIdentityResourcesByScopeAsync(IEnumerable<string> scopeNames)
        {
            // Each of the three find methods reloads both tables before filtering, and names must
            // match exactly.
            return (await GetAllResourcesAsync()).IdentityResources.Where(r => scopeNames.Contains(r.Name));
        }

        public async Task<IEnumerable<ApiResource>> FindApiResourcesByScopeAsync(IEnumerable<string> scopeNames)
        {
            // A resource matches when any one of its scopes is requested. Asking for
            // ["orders.read"] returns the resource that owns a scope of that name, even if none of
            // its other scopes were asked for.
            return (await GetAllResourcesAsync()).ApiResources.Where(r => r.Scopes.Any(s => scopeNames.Contains(s.Name)));
        }

        public async Task<ApiResource> FindApiResourceAsync(string name)
        {
            // Throws when two API resources share the name, and returns null when none has it.
            return (await GetAllResourcesAsync()).ApiResources.SingleOrDefault(r => r.Name == name);
        }

        public async Task<Resources> GetAllResourcesAsync()
        {
            var identityResources = await context.IdentityResources.Include(r => r.UserClaims).AsNoTracking().ToListAsync();
            var apiResources = await context.ApiResources.Include(r => r.Scopes).Include(r => r.UserClaims).AsNoTracking().ToListAsync();
            return new Resources(
                identityResources.Select(r => new IdentityResource(r.Name, r.DisplayName, r.UserClaims.Select(c => c.Type))),
                apiResources.Select(r => new ApiResource(r.Name, r.DisplayName, r.UserClaims.Select(c => c.Type))
                {
                    Scopes = r.Scopes.Select(s => new Scope(s.Name, s.DisplayName)).ToList()
                }));
        }
    }
}
