using System;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete
{
    /// <summary>
    /// Runs a daemon a fixed delay after its previous run ended.
    /// </summary>
    public class DelayIntervalDaemonScheduler : DaemonSchedulerBase, IDelayIntervalDaemonScheduler
    {
        private TimeSpan interval = TimeSpan.FromMinutes(5);

        public DelayIntervalDaemonScheduler(IDateTimeProvider dateTimeProvider)
            : base(dateTimeProvider)
        {
        }

        /// <summary>
        /// Sets the delay between the end of one run and the start of the next.
        /// </summary>
        public void RunAfterDelay(TimeSpan delay)
        {
            bool changed;
            lock (SyncObject)
            {
                var newInterval = delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
                changed = newInterval != interval;
                interval = newInterval;
            }

            if (changed) OnScheduleChanged();
        }

        protected override DateTime ComputeNextRunTimeUtc(DateTime referenceUtc)
        {
            return referenceUtc + interval;
        }
    }
}
