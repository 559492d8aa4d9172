using System;

namespace ValdaTec.Abstract.DotNetFramework
{
    /// <summary>
    /// Comparing a local value to a UTC one is off by the zone offset, e.g. 2 hours at UTC+2.
    /// </summary>
    public interface IDateTimeProvider
    {
        // Get the current date and time (using the local timezone)
        DateTime Now { get; }

        // Get the current date and time and convert it to UTC
        DateTime UtcNow { get; }

        // Get today's date (both dates use the local time zone)
        DateTime Today { get; }

        // Get today's date and convert it to UTC
        DateTime UtcToday { get; }
    }
}
