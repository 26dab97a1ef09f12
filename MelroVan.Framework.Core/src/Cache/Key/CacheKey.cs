using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Text;
using MelroVan.Framework.Core.Utils;

namespace MelroVan.Framework.Core.Cache.Key
{
    /// <summary>
    /// Representa el cache key.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class CacheKey
    {
        /// <summary>
        /// Caches the ordered key-part properties per type, so reflection runs only on the first
        /// value of each type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, IList<Tuple<PropertyInfo, CacheKeyPartAttribute>>> attributeCache = new ConcurrentDictionary<Type, IList<Tuple<PropertyInfo, CacheKeyPartAttribute>>>();

        private readonly StringBuilder keyBuilder;

        /// <summary>
        /// Separator between key parts. It also sits between a personalization prefix and the
        /// method name, which prefix removal depends on.
        /// </summary>
        private const string ValueSeparator = ":";
        private const string NullValue = "?";
        /// <summary>
        /// Each single part is cut to 250 characters, so long values that differ only after that
        /// point share a key.
        /// </summary>
        private const int MaxItemLength = 250;

        /// <summary>
        /// Inicializa una nueva instancia de <see cref="CacheKey"/>.
        /// </summary>
        /// <param name="methodName">Nombre del método.</param>
        public CacheKey(string methodName)
        {
            this.keyBuilder = new StringBuilder(methodName);
        }

        /// <summary>
        /// Añade valores a la clave de cache.
        /// </summary>
        /// <param name="keys">Collección.</param>
        /// <returns>Instancia de <see cref="CacheKey"/>.</returns>
        public CacheKey Join(params string[] keys)
        {
            this.JoinInternal(keys);
            return this;
        }

        /// <summary>
        /// Añade valores a la clave de cache.
        /// </summary>
        /// <param name="keys">Collección.</param>
        /// <returns>Instancia de <see cref="CacheKey"/>.</returns>
        public CacheKey Join(params object[] keys)
        {
            this.JoinInternal(keys);
            return this;
        }

        /// <summary>
        /// Añade valores a la clave de cache.
        /// </summary>
        /// <typeparam name="T">Es un tipo.</typeparam>
        /// <param name="keys">Collección.</param>
        /// <returns>Instancia de <see cref="CacheKey"/>.</returns>
        public CacheKey Join<T>(IEnumerable<T> keys)
            where T : class
        {
            this.JoinInternal(keys);
            return this;
        }

        /// <summary>
        /// Une una cliente key a un prefijo.
        /// </summary>
        /// <param name="keys"><see cref="IEnumerable"/>.</param>
        /// <returns>CacheKey.</returns>
        public CacheKey JoinColelction(IEnumerable keys)
        {
            this.JoinInternalCollection(keys);
            return this;
        }

        /// <summary>
        /// Retorna un nuevo cache key.
        /// </summary>
        /// <param name="cackeKeyPrefix">Prefijo.</param>
        /// <returns>CacheKey.</returns>
        public static CacheKey For(string cackeKeyPrefix)
        {
            return new CacheKey(cackeKeyPrefix ?? NullValue);
        }

        /// <summary>
        /// Crea una cache key con la combinacion entre todos los objetos.
        /// </summary>
        /// <param name="keys">Colleccion de keys.</param>
        /// <returns>Cache key.</returns>
        public static string Make(params object[] keys)
        {
            // The leading element gets no separator. Note that only Make adds this flag for the
            // first key.
            var cacheKey = new CacheKey(string.Empty);

            // Counter used only to tell the first element from the rest.
            var first = 0;
            foreach (var key in keys)
            {
                cacheKey.JoinInternal(key, first == 0);
                first++;
            }

            // Converted to string through the implicit operator.
            return cacheKey;
        }

        /// <summary>
        /// Conversion de <see cref="CacheKey"/> a <see cref="string"/>.
        /// </summary>
        /// <param name="value"><see cref="CacheKey"/>.</param>
        /// <returns>La Cache key en formato de cadena.</returns>
        public static implicit operator string(CacheKey value)
        {
            return value.keyBuilder.ToString();
        }

        /// <summary>
        /// Sobreescritura de metodo base.
        /// </summary>
        /// <returns>Cadena.</returns>
        public override string ToString()
        {
            return this.keyBuilder.ToString();
        }

        private void JoinInternal(object value, bool firstElement = false)
        {
            if (value == null)
            {
                if (!firstElement)
                {
                    this.keyBuilder.Append(ValueSeparator);
                }

                this.keyBuilder.Append(this.MakeSafe(NullValue));
                return;
            }

            // string is IEnumerable too! Let's catch it here.
            if (value is string)
            {
                if (!firstElement)
                {
                    this.keyBuilder.Append(ValueSeparator);
                }

                this.keyBuilder.Append(this.MakeSafe((string)value));
                return;
            }

            if (value is DateTime)
            {
                if (!firstElement)
                {
                    this.keyBuilder.Append(ValueSeparator);
                }

                // Second precision, so DateTimes that differ only within the same second give the
                // same key part.
                this.keyBuilder.Append(this.MakeSafe(((DateTime)value).ToString("yyyyMMddHHmmss")));

                return;
            }

            // A collection is wrapped in "(" and ")", for example [1,2] gives "(1:2)" with no
            // separator before it.
            if (value is IEnumerable enumerable)
            {
                this.JoinInternalCollection(enumerable);
                return;
            }

            if (!firstElement)
            {
                this.keyBuilder.Append(ValueSeparator);
            }

            if (value is ICacheKeyProvider providerValue)
            {
                this.keyBuilder.Append(this.MakeSafe(providerValue.GetCacheKey()));
            }
            else if (value.GetType().IsDefined(typeof(CacheKeyProviderAttribute), false))
            {
                // Properties are ordered by Order, then by name, so the key is stable when Order
                // values are equal.
                var orderedProperties = attributeCache.GetOrAdd(value.GetType(),
                    t =>
                    {
                        return value.GetPropertyAttributes<CacheKeyPartAttribute>()
                            .OrderBy(a => a.Item2.Order)
                            .ThenBy(p => p.Item1.Name)
                            .ToList();
                    });

                // The property values are written as a parenthesized collection, with nesting
                // handled the same way.
                this.JoinInternalCollection(orderedProperties.Select(a => a.Item1.GetValue(value)));
            }
            else
            {
                // Falls back to ToString, so types without an override all give their type name
                // and collide.
                this.keyBuilder.Append(this.MakeSafe(value.ToString()));
            }
        }

        private string MakeSafe(string value)
        {
            if (value == null)
            {
                return NullValue;
            }

            // The null test here is always true at this point because of the check above.
            return (value != null && value.Length > MaxItemLength ? value.Substring(0, MaxItemLength) : value);
        }

        private void JoinInternalCollection(IEnumerable collection)
        {
            var first = 0;

            // Joined as first elements, so no separator goes before "(" or ")".
            this.JoinInternal("(", true);

            foreach (var item in collection)
            {
                this.JoinInternal(item, first == 0);
                first++;
            }

            this.JoinInternal(")", true);
        }
    }
}
