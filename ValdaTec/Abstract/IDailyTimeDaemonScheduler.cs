using System;

namespace ValdaTec.Abstract
{
    public interface IDailyTimeDaemonScheduler : IDaemonScheduler
    {
        /// <summary>
        /// Runs the daemon once a day at the given local time of day.
        /// </summary>
        void RunDailyAt(TimeSpan localTimeOfDay);
    }
}
