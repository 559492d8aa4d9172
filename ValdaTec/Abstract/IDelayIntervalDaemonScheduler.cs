/*
 * Extends IDaemonScheduler with a call that schedules a run after a given TimeSpan delay.
 */
using System;

namespace ValdaTec.Abstract
{
    public interface IDelayIntervalDaemonScheduler : IDaemonScheduler
    {
        void RunAfterDelay(TimeSpan interval);
    }
}
