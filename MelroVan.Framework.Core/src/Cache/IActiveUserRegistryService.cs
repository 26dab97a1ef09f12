/*
 * Contract for recording an active user by id and origin, and for listing every recorded user.
 */
using System.Collections.Generic;
using MelroVan.Framework.Core.Cache.Models;

namespace MelroVan.Framework.Core.Cache
{
    public interface IActiveUserRegistryService
    {
        void Add(string id, string origin);
        List<ActiveUser> GetAll();
    }
}
