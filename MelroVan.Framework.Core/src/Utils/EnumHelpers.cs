using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace MelroVan.Framework.Core.Utils
{
    /// <summary>
    /// Enum helpers per enum type.
    /// </summary>
    public static class EnumHelpers<TEnum> where TEnum : struct
    {
        /// <summary>
        /// The localized display name of an enum member (its DisplayAttribute name, read from the
        /// attribute's resource type for the current UI culture), or the member name without one.
        /// </summary>
        public static string GetLocalizedName(TEnum value)
        {
            var display = typeof(TEnum).GetField(value.ToString())?.GetCustomAttribute<DisplayAttribute>(false);
            return display?.GetName() ?? value.ToString();
        }
    }
}
