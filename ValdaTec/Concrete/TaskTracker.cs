namespace ValdaTec.Concrete
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using ValdaTec.Abstract;
    using ValdaTec.Abstract.DotNetFramework;
    using ValdaTec.Models;

    /// <summary>
    /// Tracks running tasks under one lock, so WaitForAll can block until every task has finished,
    /// including tasks started by other tasks. It logs once when the count goes over the threshold
    /// and once when it falls back.
    /// </summary>
    public class TaskTracker : ITaskTracker
    {
        /// <summary>
        /// The alert is raised when the 61st task registers. It is cleared when a removal brings
        /// the count back to exactly 60.
        /// </summary>
        private const int ThreadCountWarnThreshold = 60;

        private readonly object syncObject = new object();

        private readonly ILoggerService logger;

        private readonly IDateTimeProvider dateTimeProvider;

        private readonly List<ITask> tasks;

        /// <summary>
        /// The peak is never reset, so the recovery message reports the highest count since
        /// construction.
        /// </summary>
        private int peakThreadCount;

        private bool inThreadCountAlert;

        public TaskTracker(ILoggerService logger, IDateTimeProvider dateTimeProvider)
        {
            this.logger = logger;
            this.dateTimeProvider = dateTimeProvider;

            this.tasks = new List<ITask>();
        }

        /// <inheritdoc />
        public void DeregisterTask(ITask task)
        {
            lock (this.syncObject)
            {
                this.tasks.Remove(task);

                // Some counting of threads is probably going to happen on background threads, sometimes before service startup when the logger isn't ready. 
                if (this.inThreadCountAlert && this.tasks.Count == ThreadCountWarnThreshold)
                {
                    // The flag is cleared before logging, so a failing logger cannot leave the
                    // alert stuck on.
                    this.inThreadCountAlert = false;

                    try
                    {
                        this.logger.Info(LogEventCategory.BackgroundTask, LogEventFunctionalArea.General, $"[PERFORMANCE] Thread count is back to {ThreadCountWarnThreshold}. Peak count: {this.peakThreadCount}");
                    }
                    catch (Exception)
                    {
                        // Swallow exception. Most likely due to logger not having been initialized.
                    }
                }
            }
        }

        /// <inheritdoc />
        public void RegisterTask(ITask task)
        {
            lock (this.syncObject)
            {
                this.tasks.Add(task);

                // The peak is updated before the warning, so the warning's peak includes the task
                // just added.
                if (this.tasks.Count > this.peakThreadCount)
                {
                    this.peakThreadCount = this.tasks.Count;
                }

                // Some counting of threads is probably going to happen on background threads, sometimes before service startup when the logger isn't ready. 
                if (!this.inThreadCountAlert && this.tasks.Count > ThreadCountWarnThreshold)
                {
                    // The flag is set before logging, so the warning fires once per crossing even
                    // if the logger throws.
                    this.inThreadCountAlert = true;

                    try
                    {
                        this.logger.Warn(LogEventCategory.BackgroundTask, LogEventFunctionalArea.General, $"[PERFORMANCE] Thread count has exceeded {ThreadCountWarnThreshold}. Current count: {this.tasks.Count}. Peak count: {this.peakThreadCount}");
                    }
                    catch (Exception)
                    {
                        // Swallow exception. Most likely due to logger not having been initialized.
                    }
                }
            }
        }

        /// <inheritdoc />
        public void WaitForAll()
        {
            // MinValue makes the first pass always write the debug dump.
            var lastDebugOutput = DateTime.MinValue;

            // Loop waits until all tasks are done. Tasks may start other tasks so we need to recheck in case new non-complete
            // tasks have started.
            while (true)
            {
                // This count is taken before waiting and compared after the wait, to detect tasks
                // started in the meantime.
                var originalRunningTaskCount = this.GetRunningTaskCount();

                var tasksToWaitFor = this.GetTrackedTasks();

                // At most one dump every 10 seconds, listing the origin stack trace of each task.
                if ((this.dateTimeProvider.UtcNow - lastDebugOutput).TotalSeconds >= 10)
                {
                    this.logger.Debug(LogEventCategory.BackgroundTask, LogEventFunctionalArea.General, $"{new string('=', 40)}{originalRunningTaskCount} RUNNING TASK(S){new string('=', 40)}");

                    foreach (var task in tasksToWaitFor)
                    {
                        this.logger.Debug(LogEventCategory.BackgroundTask, LogEventFunctionalArea.General, $"TASK:\r\n{task.OriginStackTrace}");
                    }

                    this.logger.Debug(LogEventCategory.BackgroundTask, LogEventFunctionalArea.General, $"{new string('=', 80)}");

                    lastDebugOutput = this.dateTimeProvider.UtcNow;
                }

                // Gotta wait for all the tasks to complete first. WhenAllTasksComplete blocks the thread so we have to do it outside of a lock that needs to be updated by 
                // those tasks.
                var completedCount = TaskHelpers.WhenAllTasksComplete(TimeSpan.FromMilliseconds(500), tasksToWaitFor);

                var newRunningTaskCount = this.GetRunningTaskCount();

                // If we have completed all tasks and no new tasks have started while we were waiting then we're all finished waiting.
                if (completedCount == 0 && newRunningTaskCount - originalRunningTaskCount == 0)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Gets the current number of tasks being tracked. The result is immediately stale as another thread might add or remove a tasks after the method returns, but it
        /// is synchronized so will provide an accurate point-in-time result.
        /// </summary>
        /// <returns>The number of tasks currently being tracked.</returns>
        private int GetRunningTaskCount()
        {
            lock (this.syncObject)
            {
                return this.tasks.Count;
            }
        }

        /// <summary>
        /// Gets an array of currently tracked tasks. The result is immediately stale as another thread might add or remove a tasks after the method returns, 
        /// but it is synchronized so will provide an accurate point-in-time result.
        /// </summary>
        /// <returns>The tasks currently being tracked.</returns>
        private ITask[] GetTrackedTasks()
        {
            lock (this.syncObject)
            {
                // A copy is returned so callers can enumerate it without holding the lock while
                // tasks register or deregister.
                return this.tasks.ToArray();
            }
        }
    }
}
