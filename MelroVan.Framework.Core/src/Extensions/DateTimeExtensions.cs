using System;

namespace MelroVan.Framework.Core.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Adds a specified number of business days (possitive or negative) to the given time, without affecting the time component
        /// </summary>
        /// <param name="dateTime">The datetime step off</param>
        /// <param name="days">Business days to add</param>
        /// <returns>Business date</returns>
        public static DateTime AddBusinessDays(this DateTime dateTime, int days)
        {
            // Zero days returns the input unchanged; any other sign steps a day at a time in that
            // direction.
            int sign = days < 0 ? -1 : 1;
            DateTime result = dateTime;

            while (days != 0)
            {
                result = result.AddDays(sign);
                // Only weekdays count, so Friday plus 1 gives Monday and Monday minus 1 gives
                // Friday; holidays are not skipped.
                if (result.DayOfWeek != DayOfWeek.Saturday && result.DayOfWeek != DayOfWeek.Sunday)
                    days -= sign;
            }
            return result;
        }
    }
}
