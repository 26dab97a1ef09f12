using System;

namespace MelroVan.Framework.Core.Cache.Models
{
    /// <summary>
    /// Modelo que representa un usuario activo.
    /// </summary>
    public class ActiveUser : IEquatable<ActiveUser>
    {
        /// <summary>
        /// Obtiene o establece el id del usuario activo.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Obtiene o establece el origen del usuario activo.
        /// </summary>
        public string Origin { get; set; }

        /// <summary>
        /// Definicion de equals.
        /// </summary>
        /// <param name="other">
        /// Otro <see cref="ActiveUser"/>.
        /// </param>
        /// <returns>
        /// Indica si son iguales.
        /// </returns>
        public bool Equals(ActiveUser other)
        {
            // Compares by value on Id and Origin; GetHashCode is not overridden here.
            return other != null && Id == other.Id && Origin == other.Origin;
        }
    }
}
