using System;
using System.Diagnostics.CodeAnalysis;

namespace MelroVan.Framework.Core.Cache.Key
{
    /// <summary>
    /// Representa el atributo para el cache key provider.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class CacheKeyProviderAttribute : Attribute
    {
    }
}
