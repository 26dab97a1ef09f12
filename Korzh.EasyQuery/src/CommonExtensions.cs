using System;
using System.Text;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Conversions between data type names, numbers and identifiers.
    /// </summary>
    public static class CommonExtensions
    {
        /// <summary>
        /// Parses a DataType name (any case); an unknown name gives DataType.Unknown.
        /// </summary>
        public static DataType StrToDataType(this string name)
        {
            DataType result;
            if (!string.IsNullOrEmpty(name) && char.IsLetter(name.Trim()[0]) && Enum.TryParse(name.Trim(), true, out result))
                return result;
            return DataType.Unknown;
        }

        public static DataType IntToDataType(this int value)
        {
            return Enum.IsDefined(typeof(DataType), value) ? (DataType)value : DataType.Unknown;
        }

        /// <summary>
        /// Turns a text into an identifier: every character that is not a letter, a digit or '_'
        /// becomes '_', and a leading digit gets '_' before it. "Order.Date" gives "Order_Date".
        /// </summary>
        public static string StrToIdentifier(this string s)
        {
            if (string.IsNullOrEmpty(s)) return "_";
            var sb = new StringBuilder(s.Length + 1);
            foreach (char c in s)
            {
                sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
            }
            if (char.IsDigit(sb[0])) sb.Insert(0, '_');
            return sb.ToString();
        }

        /// <summary>
        /// True when the type is baseType or derives from it.
        /// </summary>
        public static bool IsInheritedFrom(this Type type, Type baseType)
        {
            return type == baseType || type.IsSubclassOf(baseType);
        }
    }
}
