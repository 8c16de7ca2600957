/*
 * Counts whole days from since to now, truncating, so a gap of 1 day 23 hours gives 1; a null
 * since gives 0.
 */
using System;

namespace App.Core
{
    internal static class DateTimeExtensions
    {
        public static int DaysSince(this DateTime now, DateTimeOffset? since)
        {
            if (!since.HasValue)
            {
                return 0;
            }

            // Since is converted to UTC, so now should also be a UTC time for the count to line
            // up.
            var elapsed = now.Subtract(since.Value.UtcDateTime);

            return elapsed.Days;
        }
    }
}
