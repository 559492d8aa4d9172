/*
 * Formats a TimeSpan as one English sentence of days, hours, minutes, seconds and milliseconds.
 */
using System;

namespace ValdaTec
{
    public static class TimeSpanExtensions
    {
        public static string GetElapsedText(this TimeSpan elapsed)
        {
            return $"{WholeNumberText(elapsed.Days)} day(s), {WholeNumberText(elapsed.Hours)} hour(s), {WholeNumberText(elapsed.Minutes)} minute(s), {WholeNumberText(elapsed.Seconds)} seconds, and {elapsed.Milliseconds} milliseconds";
        }

        internal static string WholeNumberText(double value)
        {
            // Drops any fraction toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
            return Convert.ToInt32(Math.Truncate(value)).ToString();
        }
    }
}
