/*
 * Marker attribute with no members, allowed on classes, structs and interfaces.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace MelroVan.Framework.Core.Cache.Interception
{
    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
    public class EnableCacheAttribute : Attribute
    {
    }
}
