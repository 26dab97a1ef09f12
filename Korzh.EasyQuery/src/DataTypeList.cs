using System;
using System.Collections.Generic;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// A list of data types with a comma-separated text form.
    /// </summary>
    public class DataTypeList : List<DataType>
    {
        public DataTypeList()
        {
        }

        public DataTypeList(IEnumerable<DataType> types) : base(types)
        {
        }

        public static DataTypeList IntegerDataTypes => new DataTypeList(new[] { DataType.Byte, DataType.Word, DataType.Int32, DataType.Int64, DataType.Autoinc });

        public static DataTypeList FloatDataTypes => new DataTypeList(new[] { DataType.Float, DataType.Currency, DataType.BCD });

        public static DataTypeList StringDataTypes => new DataTypeList(new[] { DataType.String, DataType.Memo, DataType.FixedChar });

        public static DataTypeList TimeDataTypes => new DataTypeList(new[] { DataType.Date, DataType.Time, DataType.DateTime });

        /// <summary>
        /// Types whose values can be compared as ranges: numbers and dates/times.
        /// </summary>
        public static DataTypeList RangeDataTypes
        {
            get
            {
                var result = IntegerDataTypes;
                result.AddRange(FloatDataTypes);
                result.AddRange(TimeDataTypes);
                return result;
            }
        }

        /// <summary>
        /// Names joined with ", ", e.g. "String, Bool, Date"; never null. On assignment the list is
        /// replaced, and names that are not data types are skipped.
        /// </summary>
        public string CommaText
        {
            get
            {
                return string.Join(", ", ConvertAll(t => t.ToString()));
            }
            set
            {
                Clear();
                if (string.IsNullOrEmpty(value)) return;
                foreach (var name in value.Split(','))
                {
                    DataType type;
                    var trimmed = name.Trim();
                    if (trimmed.Length > 0 && char.IsLetter(trimmed[0]) && Enum.TryParse(trimmed, true, out type))
                        Add(type);
                }
            }
        }
    }
}
