/*
 * Declares an attribute with no members that can only be placed on methods.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace MelroVan.Framework.Core.Cache
{
    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Method)]
    public class PreventCacheAttribute : Attribute
    {
    }
}
