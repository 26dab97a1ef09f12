// Stand-in for the EasyData library's DataUtils: the two members that the query library's database
// layer and gates call, over the core's DataType.
using System;

using Korzh.EasyQuery;

namespace EasyData
{
    public static class DataUtils
    {
        /// <summary>
        /// The data type of a CLR column type (as a reader's schema gives it); Unknown otherwise.
        /// </summary>
        public static DataType GetDataTypeBySystemType(Type systemType)
        {
            if (systemType == null) return DataType.Unknown;
            if (systemType == typeof(string) || systemType == typeof(char)) return DataType.String;
            if (systemType == typeof(byte) || systemType == typeof(sbyte)) return DataType.Byte;
            if (systemType == typeof(short) || systemType == typeof(ushort)) return DataType.Word;
            if (systemType == typeof(int) || systemType == typeof(uint)) return DataType.Int32;
            if (systemType == typeof(long) || systemType == typeof(ulong)) return DataType.Int64;
            if (systemType == typeof(bool)) return DataType.Bool;
            if (systemType == typeof(double) || systemType == typeof(float)) return DataType.Float;
            if (systemType == typeof(decimal)) return DataType.Currency;
            if (systemType == typeof(DateTime) || systemType == typeof(DateTimeOffset)) return DataType.DateTime;
            if (systemType == typeof(TimeSpan)) return DataType.Time;
            if (systemType == typeof(Guid)) return DataType.Guid;
            if (systemType == typeof(byte[])) return DataType.Blob;
            return DataType.Unknown;
        }

        /// <summary>
        /// The invariant text of a date/time value, as the core writes and reads it.
        /// </summary>
        public static string DateTimeToInternalFormat(DateTime dateTime, DataType dataType)
        {
            return Utils.DateTimeToInternalFormat(dateTime, dataType);
        }
    }
}
