using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec
{
    public static class TaskHelpers
    {
        #region Wait for tasks complete

        /// <summary>
        /// Waits for all of the tasks in the array to finish or until the cancel event is raised
        /// </summary>
        /// <param name="cancelToken">Cancel if the cancelToken is signalled</param>
        /// <param name="tasks">The tasks to wait for</param>
        /// <returns>The number of tasks remaining (which will be 0 if all tasks finished, or a non-0 value if the cancel event ended the wait)</returns>
        public static int WhenAllTasksComplete(System.Threading.CancellationToken cancelToken, IEnumerable<ITask> tasks)
        { return WhenAllTasksComplete(() => cancelToken.IsCancellationRequested, tasks); }

        /// <summary>
        /// Waits for all of the tasks in the array to finish or until the cancel event is raised
        /// </summary>
        /// <param name="cancelEvent">Cancel if the cancelEvent gets raised</param>
        /// <param name="tasks">The tasks to wait for</param>
        /// <returns>The number of tasks remaining (which will be 0 if all tasks finished, or a non-0 value if the cancel event ended the wait)</returns>
        public static int WhenAllTasksComplete(IManualResetEvent cancelEvent, IEnumerable<ITask> tasks)
        { return WhenAllTasksComplete(() => cancelEvent.WaitOne(TimeSpan.Zero), tasks); }

        /// <summary>
        /// Waits for all of the tasks in the array to finish or until the timer has expired
        /// </summary>
        /// <param name="timeout">Timeout after this much time has passed</param>
        /// <param name="tasks">The tasks to wait for</param>
        /// <returns>The number of tasks remaining (which will be 0 if all tasks finished, or a non-0 value if the cancel event ended the wait)</returns>
        public static int WhenAllTasksComplete(TimeSpan timeout, IEnumerable<ITask> tasks)
        { return WhenAllTasksComplete(stopwatch => stopwatch.Elapsed.TotalMilliseconds >= timeout.TotalMilliseconds, tasks); }

        /// <summary>
        /// Waits for all of the tasks in the array to finish or until the cancel event is raised
        /// </summary>
        /// <param name="cancelToken">Cancel if the cancelToken is signalled</param>
        /// <param name="timeout">Timeout after this much time has passed</param>
        /// <param name="tasks">The tasks to wait for</param>
        /// <returns>The number of tasks remaining (which will be 0 if all tasks finished, or a non-0 value if the cancel event ended the wait)</returns>
        public static int WhenAllTasksComplete(System.Threading.CancellationToken cancelToken, TimeSpan timeout, IEnumerable<ITask> tasks)
        { return WhenAllTasksComplete(stopwatch => cancelToken.IsCancellationRequested || stopwatch.Elapsed.TotalMilliseconds >= timeout.TotalMilliseconds, tasks); }

        /// <summary>
        /// Waits for all of the tasks in the array to finish or until the cancel event is raised
        /// </summary>
        /// <param name="cancelEvent">Cancel if the cancelEvent gets raised</param>
        /// <param name="timeout">Timeout after this much time has passed</param>
        /// <param name="tasks">The tasks to wait for</param>
        /// <returns>The number of tasks remaining (which will be 0 if all tasks finished, or a non-0 value if the cancel event ended the wait)</returns>
        public static int WhenAllTasksComplete(IManualResetEvent cancelEvent, TimeSpan timeout, IEnumerable<ITask> tasks)
        { return WhenAllTasksComplete(stopwatch => cancelEvent.WaitOne(TimeSpan.Zero) || stopwatch.Elapsed.TotalMilliseconds >= timeout.TotalMilliseconds, tasks); }

        /// <summary>
        /// Waits for all of the tasks in the array to finish
        /// </summary>
        /// <param name="tasks">The tasks to wait for</param>
        public static void WhenAllTasksComplete(IEnumerable<ITask> tasks)
        { WhenAllTasksComplete(() => false, tasks); }

        static int WhenAllTasksComplete(Func<Stopwatch, bool> cancelFunc, IEnumerable<ITask> tasks)
        {
            // Started before the tasks are copied, so the timeout counts from the call.
            // TimeSpan.Zero returns at once with every task counted as unfinished.
            Stopwatch theTimer = System.Diagnostics.Stopwatch.StartNew();

            return WhenAllTasksComplete(() => cancelFunc(theTimer), tasks);
        }

        /// <summary>
        /// cancelFunc is evaluated before every pass and before every task, so it runs many times
        /// per pass.
        /// </summary>
        static int WhenAllTasksComplete(Func<bool> cancelFunc, IEnumerable<ITask> tasks)
        {
            // Copied so removals don't touch the caller's collection and the sequence is
            // enumerated only once.
            List<ITask>
                notFinishedTasks = new List<ITask>(tasks);

            while (!cancelFunc() //if we've not been asked to cancel
                && notFinishedTasks.Count > 0) //and there are still tasks to wait on
            {
                // Walks backwards so RemoveAt(i) only shifts entries that were already visited.
                for (int i = notFinishedTasks.Count - 1; i >= 0; i--) //go through all of the tasks to wait on
                {
                    // Checked per task, not per pass, so cancellation is seen after at most one 5
                    // ms wait instead of after a full pass.
                    if (cancelFunc()) //if we've been asked to cancel
                        break;

                    // Each wait blocks for up to 5 ms, so a pass over 10 unfinished tasks takes up
                    // to about 50 ms.
                    if (notFinishedTasks[i].WaitFor(TimeSpan.FromMilliseconds(5))) //if task is done
                        notFinishedTasks.RemoveAt(i); //stop waiting for that task and remove it from the list of tasks that we're waiting on
                }
            }

            // Can be 0 even when cancellation was requested, if the last task finished on the
            // final pass.
            return notFinishedTasks.Count; //return the number of incomplete tasks (which will either be 0 if we're returning because they've all finished or a number greater than 0 if we're returning because we were signalled to cancel)
        }

        #endregion //wait for tasks complete
    }
}
