/*
 * Exposes the system clock through IDateTimeProvider in local time and UTC; UtcToday is the
 * current UTC date at midnight.
 */
using ValdaTec.Abstract.DotNetFramework;
using System;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class DateTimeProvider : IDateTimeProvider
    {
        public DateTime Now => DateTime.Now;

        public DateTime UtcNow => DateTime.UtcNow;

        public DateTime Today => DateTime.Today;

        public DateTime UtcToday => DateTime.UtcNow.Date;
    }
}
