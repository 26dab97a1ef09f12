/*
 * Derives a per-call personalization key from an intercepted invocation; it is used as a cache key
 * prefix.
 */
using Microsoft.Practices.Unity.InterceptionExtension;

namespace MelroVan.Framework.Core.Cache.Key
{
    public interface IPersonalizationProvider
    {
        string GetPersonalizationKey(IMethodInvocation input);
    }
}
