using System;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete
{
    /// <summary>
    /// Runs a daemon once a day at a local time of day.
    /// </summary>
    public class DailyTimeDaemonScheduler : DaemonSchedulerBase, IDailyTimeDaemonScheduler
    {
        private TimeSpan timeOfDay = TimeSpan.Zero;

        public DailyTimeDaemonScheduler(IDateTimeProvider dateTimeProvider)
            : base(dateTimeProvider)
        {
        }

        public void RunDailyAt(TimeSpan localTimeOfDay)
        {
            if (localTimeOfDay < TimeSpan.Zero || localTimeOfDay >= TimeSpan.FromDays(1))
                throw new ArgumentOutOfRangeException(nameof(localTimeOfDay), "The time of day must be within one day.");

            bool changed;
            lock (SyncObject)
            {
                changed = localTimeOfDay != timeOfDay;
                timeOfDay = localTimeOfDay;
            }

            if (changed) OnScheduleChanged();
        }

        protected override DateTime ComputeFirstRunTimeUtc(DateTime earliestUtc)
        {
            return ComputeNextRunTimeUtc(earliestUtc.AddTicks(-1));
        }

        /// <summary>
        /// First occurrence of the time of day (local) after the reference time.
        /// </summary>
        protected override DateTime ComputeNextRunTimeUtc(DateTime referenceUtc)
        {
            var referenceLocal = referenceUtc.ToLocalTime();
            var candidate = referenceLocal.Date + timeOfDay;
            if (candidate <= referenceLocal) candidate = candidate.AddDays(1);

            return DateTime.SpecifyKind(candidate, DateTimeKind.Local).ToUniversalTime();
        }
    }
}
