using System;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete
{
    /// <summary>
    /// Bookkeeping shared by the daemon schedulers: when the daemon started, its initial delay, and when it last ran.
    /// </summary>
    public abstract class DaemonSchedulerBase : IDaemonScheduler
    {
        protected readonly object SyncObject = new object();
        protected readonly IDateTimeProvider DateTimeProvider;

        private readonly DateTime createdUtc;
        private DateTime? lastReturnedUtc;

        protected DaemonSchedulerBase(IDateTimeProvider dateTimeProvider)
        {
            DateTimeProvider = dateTimeProvider;
            createdUtc = dateTimeProvider.UtcNow;
        }

        public event EventHandler ScheduleChanged;

        /// <summary>Start of the last run (UTC), if the daemon has run.</summary>
        protected DateTime? LastExecutingUtc { get; private set; }

        /// <summary>End of the last run (UTC), if the daemon has run.</summary>
        protected DateTime? LastExecutedUtc { get; private set; }

        /// <summary>When the initial delay was set (UTC), i.e. when the daemon started.</summary>
        protected DateTime StartedUtc { get; private set; }

        protected TimeSpan? InitialDelay { get; private set; }

        public void SetInitialDelay(TimeSpan initialDelay)
        {
            lock (SyncObject)
            {
                StartedUtc = DateTimeProvider.UtcNow;
                InitialDelay = initialDelay < TimeSpan.Zero ? TimeSpan.Zero : initialDelay;
                LastExecutedUtc = null;
                lastReturnedUtc = null;
            }
        }

        public DateTime GetNextRunTime()
        {
            lock (SyncObject)
            {
                var nowUtc = DateTimeProvider.UtcNow;
                var lastSlotPassed = lastReturnedUtc.HasValue && lastReturnedUtc.Value <= nowUtc;

                DateTime next;
                if (!LastExecutedUtc.HasValue && InitialDelay.HasValue && !lastSlotPassed)
                {
                    next = ComputeFirstRunTimeUtc(StartedUtc + InitialDelay.Value);
                }
                else
                {
                    var referenceUtc = LastExecutedUtc ?? (StartedUtc == default(DateTime) ? createdUtc : StartedUtc);

                    // a slot that passed without a completed run (prerequisites not met, not the delegate) counts as
                    // the last run, so that the daemon waits a full period before trying again
                    if (lastSlotPassed && lastReturnedUtc.Value > referenceUtc) referenceUtc = lastReturnedUtc.Value;

                    next = ComputeNextRunTimeUtc(referenceUtc);
                }

                lastReturnedUtc = next;
                return next;
            }
        }

        public void NotifyExecuting()
        {
            lock (SyncObject)
            {
                LastExecutingUtc = DateTimeProvider.UtcNow;
            }
        }

        public void NotifyExecuted()
        {
            lock (SyncObject)
            {
                LastExecutedUtc = DateTimeProvider.UtcNow;
            }
        }

        /// <summary>
        /// Next run time (UTC) counted from <paramref name="referenceUtc"/>: the end of the last run, or the start.
        /// </summary>
        protected abstract DateTime ComputeNextRunTimeUtc(DateTime referenceUtc);

        /// <summary>
        /// First run time (UTC), no earlier than <paramref name="earliestUtc"/> (the start plus the initial delay).
        /// </summary>
        protected virtual DateTime ComputeFirstRunTimeUtc(DateTime earliestUtc)
        {
            return earliestUtc;
        }

        protected void OnScheduleChanged()
        {
            ScheduleChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
