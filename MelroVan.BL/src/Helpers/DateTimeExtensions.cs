/*
 * Extension methods that move a DateTime back to the first day of its week, month, quarter or
 * year, each result at midnight.
 */
using System;

namespace MelroVan.BL.Helpers
{
    public static class DateTimeExtensions
    {
        public static DateTime StartOfWeek(this DateTime dt) => dt.StartOfWeek(DayOfWeek.Monday);
        public static DateTime StartOfWeek(this DateTime dt, DayOfWeek startOfWeek)
        {
            // Counts the days back to the start day, e.g. Sunday (0) minus Monday (1) gives -1,
            // which wraps to 6, so a Sunday goes back six days.
            int diff = (int)dt.DayOfWeek - (int)startOfWeek;
            if (diff < 0)
            {
                diff += 7;
            }

            return dt.AddDays(-1 * diff).Date;
        }
        public static DateTime StartOfMonth(this DateTime dt)
        {
            return new DateTime(dt.Year, dt.Month, 1);
        }
        public static DateTime StartOfQuarter(this DateTime dt)
        {
            // Month 5 gives (5-1)/3+1 = 2, and quarter 2 starts in month (2-1)*3+1 = 4.
            var quarterNumber = (dt.Month - 1) / 3 + 1;

            return new DateTime(dt.Year, (quarterNumber - 1) * 3 + 1, 1);
        }
        public static DateTime StartOfYear(this DateTime dt)
        {
            return new DateTime(dt.Year, 1, 1);
        }
    }
}
