/*
 * Contract for resolving which tenant a request host name belongs to.
 */
using MelroVan.DAL.Models;

namespace MelroVan.Services
{
    public interface ITenantService
    {
        Tenant GetCurrentTenant(string hostname, bool flushCache = false);
    }
}
