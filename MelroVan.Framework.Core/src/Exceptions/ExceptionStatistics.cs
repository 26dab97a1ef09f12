/*
 * Keeps process-wide exception counts and forwards each exception to Logger. Both LogException
 * overloads increment both counters atomically before logging. ExceptionsPerHour divides the total
 * by the whole hours elapsed since the start time.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using MelroVan.Framework.Core.Logging;

namespace MelroVan.Framework.Core.Exceptions
{
    [ExcludeFromCodeCoverage]
    public static class ExceptionStatistics
    {
        private static long _numberOfExceptionsSinceLastQuery = 0;
        private static long _numberOfExceptionsTotal = 0;
        /// <summary>
        /// Captured in local time when the class is first initialized. It can be overwritten
        /// through the setter.
        /// </summary>
        private static DateTime _applicationStartTime = DateTime.Now;

        public static long NumberOfExceptionsSinceLastQuery
        {
            get => _numberOfExceptionsSinceLastQuery;
            // Interlocked.Exchange makes the replacement atomic with respect to the concurrent
            // increments in LogException.
            set => Interlocked.Exchange(ref _numberOfExceptionsSinceLastQuery, value);
        }

        public static long NumberOfExceptionsTotal
        {
            get => _numberOfExceptionsTotal;
            set => Interlocked.Exchange(ref _numberOfExceptionsTotal, value);
        }

        public static DateTime ApplicationStartTime
        {
            get => _applicationStartTime;
            set => _applicationStartTime = value;
        }

        public static decimal ExceptionsPerHour
        {
            get
            {
                var timeSpan = DateTime.Now.Subtract(ApplicationStartTime);
                // Counts whole hours only, so 1 day, 3 hours and 50 minutes gives 27.
                var hours = (timeSpan.Days * 24) + timeSpan.Hours;
                // Before the first full hour the total itself is returned. Long division
                // truncates, so 10 exceptions over 3 hours gives 3.
                return hours == 0 ? NumberOfExceptionsTotal : (NumberOfExceptionsTotal / hours);
            }
        }

        public static void LogException(Exception ex)
        {
            Interlocked.Increment(ref _numberOfExceptionsSinceLastQuery);
            Interlocked.Increment(ref _numberOfExceptionsTotal);

            Logger.LogException(ex);
        }

        public static void LogException(string message, string title, Exception ex)
        {
            Interlocked.Increment(ref _numberOfExceptionsSinceLastQuery);
            Interlocked.Increment(ref _numberOfExceptionsTotal);

            Logger.LogException(message, title, ex);
        }

    }
}
