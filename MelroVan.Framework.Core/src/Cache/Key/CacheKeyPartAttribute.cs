using System;
using System.Diagnostics.CodeAnalysis;

namespace MelroVan.Framework.Core.Cache.Key
{
    /// <summary>
    /// Representa el atributo para cache key.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Property)]
    public class CacheKeyPartAttribute : Attribute
    {
        /// <summary>
        /// Inicializa una nueva instancia de la clase <see cref="CacheKeyPartAttribute"/>.
        /// </summary>
        /// <param name="order">Orden de la propiedad.</param>
        public CacheKeyPartAttribute(int order)
        {
            // Lower values come first in the key; ties are ordered by property name.
            this.Order = order;
        }

        /// <summary>
        /// Obtiene o establece el orden de la propiedad.
        /// </summary>
        public int Order { get; set; }
    }
}
