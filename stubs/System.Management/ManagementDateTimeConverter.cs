// Replaces the .NET Framework's System.Management (WMI client) on Linux, where Mono does not implement WMI queries:
// conversion between DateTime and WMI's DMTF date-time text (yyyyMMddHHmmss.ffffff+UUU, UUU = minutes from UTC).
using System.Globalization;

namespace System.Management
{
    internal static class ManagementDateTimeConverter
    {
        /// <summary>
        /// Converts a DMTF date-time (e.g. 20261210183000.000000+060) to local time.
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null) throw new ArgumentNullException(nameof(dmtfDate));
            if (dmtfDate.Length != 25 || dmtfDate[14] != '.' || (dmtfDate[21] != '+' && dmtfDate[21] != '-'))
            {
                throw new ArgumentOutOfRangeException(nameof(dmtfDate), dmtfDate, "Not a DMTF date-time.");
            }

            DateTime local = DateTime.ParseExact(dmtfDate.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None);
            long microseconds = long.Parse(dmtfDate.Substring(15, 6), CultureInfo.InvariantCulture);
            int offsetMinutes = int.Parse(dmtfDate.Substring(22, 3), CultureInfo.InvariantCulture) * (dmtfDate[21] == '-' ? -1 : 1);

            DateTime utc = DateTime.SpecifyKind(local.AddTicks(microseconds * 10).AddMinutes(-offsetMinutes), DateTimeKind.Utc);
            return utc.ToLocalTime();
        }

        /// <summary>
        /// Converts a date-time to DMTF text, with the offset of this machine's time zone at that time.
        /// </summary>
        public static string ToDmtfDateTime(DateTime date)
        {
            DateTime local = date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date;
            int offsetMinutes = (int)TimeZoneInfo.Local.GetUtcOffset(local).TotalMinutes;
            long microseconds = (local.Ticks % TimeSpan.TicksPerSecond) / 10;
            return local.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "." + microseconds.ToString("D6", CultureInfo.InvariantCulture)
                + (offsetMinutes < 0 ? "-" : "+") + Math.Abs(offsetMinutes).ToString("D3", CultureInfo.InvariantCulture);
        }
    }
}
