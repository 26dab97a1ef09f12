using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace MelroVan.Framework.Core.Utils
{
    /// <summary>
    /// Basic object extension method
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// Obfuscate the a class implementation marked with Obfusacte attribute
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static T Obfuscate<T>(this T obj) where T : class
        {
            obj.GetType()
                .GetProperties()
                .Where(p => p.GetCustomAttributes(typeof(ObfuscateAttribute), true).Any())
                .ForEach(x => x.SetValue(obj, ObfuscateProperty(x.GetValue(obj))));

            return obj;
        }

        /// <summary>
        /// Runs the action on each item of the sequence.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// Yields each public property carrying TAttribute, paired with the first such attribute
        /// found, including inherited ones.
        /// </summary>
        public static IEnumerable<Tuple<PropertyInfo, TAttribute>> GetPropertyAttributes<TAttribute>(this object obj)
        {
            var properties = obj
                .GetType()
                .GetProperties()
                .Select(p => Tuple.Create(p, (TAttribute)p.GetCustomAttributes(typeof(TAttribute), true).FirstOrDefault()))
                .Where(t => t.Item2 != null);

            return properties;
        }

        /// <summary>
        /// Obfusicate the property
        /// </summary>
        /// <param name="property"></param>
        private static object ObfuscateProperty(object property)
        {
            if (property == null)
            {
                return null;
            }

            var type = property.GetType();

            if (type == typeof(string))
            {
                // Masks strings with at most six asterisks, so a 10-character value becomes
                // "******" and a 3-character value becomes "***".
                return new string('*', Math.Min(6, ((string)property).Length));
            }

            // Non-string classes are masked recursively, property by property.
            if (type.IsClass)
            {
                return Obfuscate(property);
            }

            // Value types are reset to their default, such as 0 for int or false for bool.
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        /// <summary>
        /// Check is the value of the number is it's default value for a a type (e.g. 0 for int)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static bool IsDefault<T>(this T source)
            where T : struct
        {
            T defaultValue = default(T);
            // Compares against default(T), so for a struct every field must hold its default.
            return defaultValue.Equals(source);
        }

        /// <summary>
        /// Check weter nullable number is the value of the number is it's default value for a a type (e.g. 0 for int)
        /// or null.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static bool IsNullOrDefault<T>(this T? source)
            where T : struct
        {
            if (!source.HasValue)
            {
                return true;
            }

            T defaultValue = default(T);
            // A null value and a held default value both count as default.
            return defaultValue.Equals(source.GetValueOrDefault());
        }

        /// <summary>
        /// Set all properties with a null values on source object, with the descrpective values from the destination
        /// object. If values are null and empty they will be overriden.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="destination"></param>
        /// <param name="source"></param>
        public static void UpdateNullAndEmptyProperties<T>(this T destination, T source) where T : class
        {
            destination.GetType()
                .GetProperties()
                .ForEach(
                    x =>
                    {
                        var value = x.GetValue(destination);

                        // A property is copied from source when its value is null, or when it is a
                        // string that is empty.
                        if (((x.PropertyType == typeof(string)) && string.IsNullOrEmpty((string)value)) || value == null)
                        {
                            x.SetValue(destination, x.GetValue(source));
                        }
                    });
        }

        /// <summary>
        /// Convert between enums. 
        /// </summary>
        /// <typeparam name="TSourceEnum"></typeparam>
        /// <typeparam name="TDestinationEnum"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static TDestinationEnum? Convert<TSourceEnum, TDestinationEnum>(this TSourceEnum? source) 
            where TSourceEnum : struct, IConvertible
            where TDestinationEnum : struct, IConvertible
        {
            if (source.HasValue)
            {
                TDestinationEnum result;

                // Matches by member name, ignoring case, so members with the same name map across
                // enums; a name with no match yields null.
                if (Enum.TryParse(source.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), true, out result))
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Retrieves the representative string value for an enum member. Note that if the enum member has no
        /// EnumMemberAttribute, or for members that were generated by the compiler (e.g. earlier bitflags), 
        /// the string value will fall back to the underlying member name. 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string ToEnumString<T>(this T? source)
            where T : struct, IConvertible
        {
            if (!source.HasValue)
            {
                return null;
            }

            var member = typeof(T).GetField(source.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The lookup is by field name, so a combined flags value such as "A, B" matches no
            // field and falls back to ToString.
            var attribute = (EnumMemberAttribute)member?.GetCustomAttribute(typeof(EnumMemberAttribute), false);
            return attribute?.Value ?? source.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Convert the object into a valid query string, using the values from properties marked with
        /// the QueryStringNameAttribute.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string GetQueryString<T>(this T obj)
            where T : class
        {
            // Only non-null properties with a QueryStringNameAttribute are emitted; values are
            // URL-encoded but names are not.
            var properties = from p in obj.GetType().GetProperties()
                             where p.GetValue(obj, null) != null
                                   && p.GetCustomAttributes(false).Any(a => a.GetType() == typeof(QueryStringNameAttribute))
                             select ((QueryStringNameAttribute)p.GetCustomAttributes(false).FirstOrDefault(a => a.GetType() == typeof(QueryStringNameAttribute))).Name + "=" + System.Text.Encodings.Web.UrlEncoder.Default.Encode(p.GetValue(obj, null).ToString());
            // Pairs are joined with "&", for example "page=2&q=a%20b"; with no matching properties
            // the result is an empty string.
            return string.Join("&", properties.ToArray());
        }
    }
}

namespace MelroVan.Framework.Core.Utils
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class QueryStringNameAttribute : Attribute
    {
        public string Name { get; private set; }

        public QueryStringNameAttribute(string name)
        {
            Name = name;
        }
    }
}

namespace MelroVan.Framework.Core.Utils
{
    /// <summary>
    /// Marks a property whose value Obfuscate masks.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ObfuscateAttribute : Attribute
    {
    }
}
