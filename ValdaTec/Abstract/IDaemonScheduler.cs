using System;

namespace ValdaTec.Abstract
{
    /// <summary>
    /// Decides when a daemon runs next.
    /// </summary>
    public interface IDaemonScheduler
    {
        /// <summary>
        /// Raised when the schedule was changed, so that a waiting daemon recomputes its next run time.
        /// </summary>
        event EventHandler ScheduleChanged;

        /// <summary>
        /// Delay, counted from the daemon's start, before its first run.
        /// </summary>
        void SetInitialDelay(TimeSpan initialDelay);

        /// <summary>
        /// Next run time (UTC).
        /// </summary>
        DateTime GetNextRunTime();

        void NotifyExecuting();
        void NotifyExecuted();
    }
}
