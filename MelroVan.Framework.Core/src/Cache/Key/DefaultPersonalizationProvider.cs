/*
 * Derives a per-user personalization key from the identity on the current thread.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Threading;
using Microsoft.AspNet.Identity;
using Microsoft.Practices.Unity.InterceptionExtension;
using MelroVan.Framework.Core.Logging;
using MelroVan.Framework.Core.Security;

namespace MelroVan.Framework.Core.Cache.Key
{
    /// <summary>
    /// Provee cache personalizado por usuario.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class DefaultPersonalizationProvider : IPersonalizationProvider
    {
        /// <inheritdoc />
        public string GetPersonalizationKey(IMethodInvocation input)
        {
            var identity = Thread.CurrentPrincipal.Identity;

            // Falls back from the cache personalization value to the user id to the identity name;
            // CacheManagerExtensions uses the same chain, so its prefix-based removals match keys
            // built with this value.
            return identity.GetCachePersonalization() ?? identity.GetUserId() ?? identity.Name;
        }
    }
}
