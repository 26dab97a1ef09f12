using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Helpers shared by the query and model classes: text comparison, XML reading, the internal
    /// date format, macros and special dates. It sits in Korzh.EasyQuery so that "Utils.X" binds
    /// here and not to the namespace Korzh.Utils.
    /// </summary>
    public static class Utils
    {
        private static readonly string[] _internalFormats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd", "HH:mm:ss", "HH:mm" };

        private static int _lastId = 0;

        /// <summary>
        /// Matches "${name}" and "${{name}}"; Groups[1] holds the name. The double-brace form asks
        /// for the macro value to be treated as an expression.
        /// </summary>
        public static Regex MacroRegex { get; } = new Regex(@"\$\{\{?([^{}]+)\}\}?");

        /// <summary>
        /// Matches "{fn NAME(" function calls; Groups[1] holds the function name.
        /// </summary>
        public static Regex FunctionRegex { get; } = new Regex(@"\{fn\s+(\w+)\s*\(", RegexOptions.IgnoreCase);

        /// <summary>
        /// Case-insensitive comparison; two nulls are equal.
        /// </summary>
        public static bool TextEq(this string s1, string s2)
        {
            return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsStrNullOrEmpty(string s)
        {
            return string.IsNullOrEmpty(s);
        }

        public static bool ContainsNonAscii(string s)
        {
            if (s == null) return false;
            foreach (char c in s)
            {
                if (c > 127) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a new id such as "lnk12"; the counter is process-wide.
        /// </summary>
        public static string GenerateId(string prefix)
        {
            return prefix + System.Threading.Interlocked.Increment(ref _lastId).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the text of the current element. The reader is left on the element's end tag
        /// (or on the element itself when it is empty), so the caller's Read() moves on to the next
        /// sibling.
        /// </summary>
        public static string GetElementContentAsString(this XmlReader reader)
        {
            reader.MoveToElement();
            if (reader.IsEmptyElement) return "";
            int depth = reader.Depth;
            var sb = new StringBuilder();
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)
                    break;
                if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA
                    || reader.NodeType == XmlNodeType.Whitespace || reader.NodeType == XmlNodeType.SignificantWhitespace)
                    sb.Append(reader.Value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Calls onElement for each child element of the element the reader is on, and leaves the
        /// reader on the element's end (or on it, when empty). A child that onElement does not
        /// read to its end is skipped.
        /// </summary>
        internal static void ReadChildElements(this XmlReader reader, Action<XmlReader> onElement)
        {
            reader.MoveToElement();
            if (reader.IsEmptyElement) return;
            int depth = reader.Depth;
            while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth))
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Depth == depth + 1)
                    onElement(reader);
            }
        }

        /// <summary>
        /// Moves to the attribute with the given name (case-insensitive) of the current element.
        /// </summary>
        public static bool MoveToAttribute(XmlReader reader, string name)
        {
            if (reader.MoveToFirstAttribute())
            {
                do
                {
                    if (reader.Name.TextEq(name)) return true;
                }
                while (reader.MoveToNextAttribute());
                reader.MoveToElement();
            }
            return false;
        }

        /// <summary>
        /// Reads "Scalar", "List"... (any case); an unknown name gives Scalar.
        /// </summary>
        public static DataKind DataKindByName(string name)
        {
            DataKind kind;
            return Enum.TryParse(name, true, out kind) ? kind : DataKind.Scalar;
        }

        /// <summary>
        /// Reads dates of the old format, written with "/".
        /// </summary>
        public static DateTime OldFormatToDateTime(string value)
        {
            DateTime result;
            DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
            return result;
        }

        /// <summary>
        /// The internal format: "yyyy-MM-dd" for dates, "HH:mm:ss" for times and
        /// "yyyy-MM-dd HH:mm:ss" for date-times.
        /// </summary>
        public static string DateTimeToInternalFormat(DateTime dt, DataType dataType)
        {
            if (dataType == DataType.Date)
                return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (dataType == DataType.Time)
                return dt.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reverse of DateTimeToInternalFormat; other parsable texts are accepted too, and text
        /// that does not parse gives DateTime.MinValue.
        /// </summary>
        public static DateTime InternalFormatToDateTime(string value, DataType dataType)
        {
            DateTime result;
            if (string.IsNullOrEmpty(value))
                return DateTime.MinValue;
            if (DateTime.TryParseExact(value.Trim(), _internalFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return result;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return result;
            return DateTime.MinValue;
        }

        public static Type GetSystemTypeByDataType(DataType dataType)
        {
            switch (dataType)
            {
                case DataType.String:
                case DataType.Memo:
                case DataType.FixedChar:
                    return typeof(string);
                case DataType.Byte:
                    return typeof(byte);
                case DataType.Word:
                    return typeof(short);
                case DataType.Int32:
                case DataType.Autoinc:
                    return typeof(int);
                case DataType.Int64:
                    return typeof(long);
                case DataType.Bool:
                    return typeof(bool);
                case DataType.Float:
                    return typeof(double);
                case DataType.Currency:
                case DataType.BCD:
                    return typeof(decimal);
                case DataType.Date:
                case DataType.DateTime:
                    return typeof(DateTime);
                case DataType.Time:
                    return typeof(TimeSpan);
                case DataType.Guid:
                    return typeof(Guid);
                case DataType.Blob:
                    return typeof(byte[]);
                default:
                    return typeof(object);
            }
        }

        /// <summary>
        /// Two types are in the same group when both are numbers, both texts or both dates/times.
        /// </summary>
        public static bool HasTheSameTypeGroup(DataType type1, DataType type2)
        {
            if (type1 == type2) return true;
            DataTypeList[] groups = { DataTypeList.IntegerDataTypes, DataTypeList.FloatDataTypes, DataTypeList.StringDataTypes, DataTypeList.TimeDataTypes };
            foreach (var group in groups)
            {
                if (group.Contains(type1) && group.Contains(type2)) return true;
            }
            return DataTypeList.RangeDataTypes.Contains(type1) && DataTypeList.RangeDataTypes.Contains(type2)
                && !DataTypeList.TimeDataTypes.Contains(type1) && !DataTypeList.TimeDataTypes.Contains(type2);
        }

        /// <summary>
        /// True when the whole value is one macro, e.g. "${Today}".
        /// </summary>
        public static bool MatchMacro(string value, out string macroName)
        {
            macroName = null;
            if (string.IsNullOrEmpty(value)) return false;
            var match = MacroRegex.Match(value.Trim());
            if (match.Success && match.Length == value.Trim().Length)
            {
                macroName = match.Groups[1].Value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A name that is not a SpecialDateTime gives the current moment.
        /// </summary>
        public static DateTime GetSpecialDateByName(string name, bool useUtc)
        {
            DateTime result;
            DataType dataType;
            if (TryGetSpecialDate(name, useUtc, out result, out dataType))
                return result;
            return useUtc ? DateTime.UtcNow : DateTime.Now;
        }

        public static DateTime GetSpecialDateValue(SpecialDateTime specialDate, bool useUtc)
        {
            DateTime now = useUtc ? DateTime.UtcNow : DateTime.Now;
            DateTime today = now.Date;
            int fromWeekStart = ((int)today.DayOfWeek - (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + 7) % 7;
            DateTime weekStart = today.AddDays(-fromWeekStart);
            DateTime monthStart = new DateTime(today.Year, today.Month, 1);
            DateTime yearStart = new DateTime(today.Year, 1, 1);
            switch (specialDate)
            {
                case SpecialDateTime.Yesterday: return today.AddDays(-1);
                case SpecialDateTime.Tomorrow: return today.AddDays(1);
                case SpecialDateTime.FirstDayOfWeek: return weekStart;
                case SpecialDateTime.FirstDayOfNextWeek: return weekStart.AddDays(7);
                case SpecialDateTime.FirstDayOfPrevWeek: return weekStart.AddDays(-7);
                case SpecialDateTime.FirstDayOfMonth: return monthStart;
                case SpecialDateTime.FirstDayOfPrevMonth: return monthStart.AddMonths(-1);
                case SpecialDateTime.FirstDayOfNextMonth: return monthStart.AddMonths(1);
                case SpecialDateTime.LastDayOfMonth: return monthStart.AddMonths(1).AddDays(-1);
                case SpecialDateTime.FirstDayOfYear: return yearStart;
                case SpecialDateTime.FirstDayOfNextYear: return yearStart.AddYears(1);
                case SpecialDateTime.FirstDayOfPrevYear: return yearStart.AddYears(-1);
                case SpecialDateTime.Now: return now;
                case SpecialDateTime.HourStart: return today.AddHours(now.Hour);
                case SpecialDateTime.Midnight: return today;
                case SpecialDateTime.Noon: return today.AddHours(12);
                default: return today;
            }
        }

        /// <summary>
        /// Resolves a special date name ("Today", "FirstDayOfMonth"...). Now, HourStart, Midnight
        /// and Noon are DateTime values; the others are dates.
        /// </summary>
        public static bool TryGetSpecialDate(string name, bool useUtc, out DateTime result, out DataType dataType)
        {
            SpecialDateTime specialDate;
            result = DateTime.MinValue;
            dataType = DataType.Unknown;
            if (string.IsNullOrEmpty(name) || !char.IsLetter(name[0]) || !Enum.TryParse(name, true, out specialDate))
                return false;
            result = GetSpecialDateValue(specialDate, useUtc);
            dataType = specialDate >= SpecialDateTime.Now ? DataType.DateTime : DataType.Date;
            return true;
        }

        /// <summary>
        /// Formats a value in the internal format with the given format string; the offset (in
        /// minutes) is added first. Text that is not a date is returned unchanged.
        /// </summary>
        public static string FormatDateTimeValue(string value, string format, DataType dataType, int timezoneOffset = 0)
        {
            DateTime dt = InternalFormatToDateTime(value, dataType);
            if (dt == DateTime.MinValue)
                return value;
            if (timezoneOffset != 0)
                dt = dt.AddMinutes(timezoneOffset);
            return dt.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "true", "1", "yes" and "on" (any case) are true; anything else is false.
        /// </summary>
        /// <summary>
        /// The string without the given characters.
        /// </summary>
        public static string RemoveSymbols(this string value, params char[] symbols)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                if (Array.IndexOf(symbols, c) < 0) sb.Append(c);
            }
            return sb.ToString();
        }

        public static bool SafeParseBool(this string value, bool defaultValue)
        {
            return string.IsNullOrEmpty(value) ? defaultValue : value.SafeParseBool();
        }

        /// <summary>
        /// The later form: the data type is changed only when the name is a special date.
        /// </summary>
        public static bool TryGetSpecialDate(string name, bool useUtc, out DateTime result, ref DataType dataType, out string dateName)
        {
            DataType specialType;
            dateName = name;
            if (!TryGetSpecialDate(name, useUtc, out result, out specialType))
                return false;
            dataType = specialType;
            return true;
        }

        public static bool SafeParseBool(this string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            value = value.Trim();
            return value.TextEq("true") || value == "1" || value.TextEq("yes") || value.TextEq("on");
        }

        /// <summary>
        /// Gives 0 for text that is not an integer.
        /// </summary>
        public static int SafeParseInt(string value)
        {
            int result;
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
        }
    }
}
