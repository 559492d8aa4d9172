/*
 * Shifts dates by whole calendar months, keeping the time of day and clamping the day to the
 * target month's end, and tests dates against the AD interval epoch.
 */
namespace ValdaTec
{
    using System;

    public static class DateTimeExtensions
    {
        public static bool IsZeroAdInterval(this DateTime value)
        {
            // The cast lets the non-nullable overload reuse the nullable comparison.
            return ((DateTime?)value).IsZeroAdInterval();
        }

        public static bool IsZeroAdInterval(this DateTime? value)
        {
            return value == Constants.AdIntervalEpoch;
        }

        public static DateTime AdjustMonths(this DateTime refDate, int by)
        {
            if (by == 0) return refDate;
            int year = refDate.Year;
            int month = refDate.Month;
            int day = refDate.Day;
            int hour = refDate.Hour;
            int minute = refDate.Minute;
            int second = refDate.Second;
            int millisecond = refDate.Millisecond;
            // Wraps the month into 1 to 12 while carrying years, e.g. November plus 3 gives 14,
            // then February of the next year.
            month += by;
            if (by > 0)
                while (month > 12)
                {
                    month -= 12;
                    year++;
                }
            else
                while (month < 1)
                {
                    month += 12;
                    year--;
                }
            try
            {
                return new DateTime(year, month, day, hour, minute, second, millisecond);
            }
            catch (Exception)
            {
                // If the target month lacks the day, the constructor throws; e.g. January 31 plus
                // one month retries as March 1, and stepping back a day yields February 28 or 29.
                if (month < 12) month++;
                else
                {
                    year++;
                    month = 1;
                }
                DateTime result = new DateTime(year, month, 1, hour, minute, second, millisecond);
                result = result.AddDays(-1);
                return result;
            }
        }
    }
}
