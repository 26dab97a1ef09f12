using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MelroVan.Configuration.Helpers
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Copies the public read/write properties of plain values (not navigations or collections)
        /// from source to the same-named properties of destination, except the ignored names.
        /// </summary>
        public static void CopyProperties(this object source, object destination, string[] ignore = null)
        {
            foreach (var property in source.GetType().GetProperties().Where(p => p.CanRead && p.CanWrite))
            {
                var type = property.PropertyType;
                if ((ignore != null && ignore.Contains(property.Name)) || (type != typeof(string) && (type.IsClass || typeof(IEnumerable).IsAssignableFrom(type))))
                {
                    continue;
                }
                var target = destination.GetType().GetProperty(property.Name);
                if (target != null && target.CanWrite)
                {
                    target.SetValue(destination, property.GetValue(source));
                }
            }
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }
}
