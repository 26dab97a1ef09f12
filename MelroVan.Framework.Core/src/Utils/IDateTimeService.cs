/*
 * Exposes the current UTC time through an interface property.
 */
using System;

namespace MelroVan.Framework.Core.Utils
{
    public interface IDateTimeService
    {
        DateTime UtcNow { get; }
    }
}
