/*
 * Runs one function on a dedicated thread and keeps its result or error for callers: SetExecute
 * builds the thread, Start launches it, and WaitFor joins it. While running, the wrapper is
 * registered with the task tracker, and exceptions from the function are logged and kept in
 * ExecutionError instead of escaping the thread. syncObject guards only innerThread, which the
 * thread clears itself when done so the same wrapper can be given new work.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using System;
using System.Threading;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class ThreadWrapper<T> : ITaskFunc<T>
    {
        private readonly object syncObject = new object();

        private readonly ILoggerService loggerService;
        private readonly ITaskTracker taskTracker;

        /// <summary>
        /// Non-null from SetExecute until the thread has finished; null both before any work is set
        /// and after it ends.
        /// </summary>
        private Thread innerThread;

        public event EventHandler ThreadCompleted;

        public ThreadWrapper(ILoggerService loggerService, ITaskTracker taskTracker)
        {
            this.loggerService = loggerService;
            this.taskTracker = taskTracker;
        }

        public T Result { get; private set; }

        public bool Completed { get; private set; }

        public Exception ExecutionError { get; private set; }

        public int ManagedThreadId
        {
            get
            {
                lock (syncObject)
                {
                    return innerThread?.ManagedThreadId ?? 0;
                }
            }
        }

        public string OriginStackTrace { get; private set; }

        public void SetExecute(Func<T> executionFunc)
        {
            lock (syncObject)
            {
                // This also throws when a previous thread was set but never started, or is still
                // inside its ThreadCompleted handlers.
                if (innerThread != null)
                {
                    throw new InvalidOperationException("A thread is already running in this task.");
                }
            }

            Completed = false;
            ExecutionError = null;
            OriginStackTrace = Environment.StackTrace;

            var newThread = new Thread(() =>
            {
                taskTracker.RegisterTask(this);
                try
                {
                    try
                    {
                        Result = executionFunc();
                    }
                    catch (Exception exc)
                    {
                        Result = default(T);
                        ExecutionError = exc;
                        loggerService.Error(LogEventCategory.General, LogEventFunctionalArea.General, exc, $"Background Thread Error: {exc.Message}");
                    }

                    // Completed and Result are set before ThreadCompleted fires, and the handlers
                    // run on this worker thread.
                    Completed = true;
                    ThreadCompleted?.Invoke(this, EventArgs.Empty);
                }
                finally
                {
                    taskTracker.DeregisterTask(this);
                }

                lock (syncObject)
                {
                    innerThread = null;
                }
            });

            lock (syncObject)
            {
                innerThread = newThread;
            }
        }

        /// <summary>
        /// Does nothing if SetExecute has not been called or the thread has already ended; starting
        /// the same thread twice throws from Thread.Start.
        /// </summary>
        public ITask Start()
        {
            Thread workingThread;
            lock (syncObject)
            {
                workingThread = innerThread;
            }

            workingThread?.Start();

            return this;
        }

        public bool WaitFor(TimeSpan timeSpan)
        {
            Thread workingThread;
            lock (syncObject)
            {
                workingThread = innerThread;
            }

            // With no thread to join, the wait counts as finished and returns true.
            return workingThread?.Join(timeSpan) ?? true;
        }

        public void WaitFor()
        {
            Thread workingThread;
            lock (syncObject)
            {
                workingThread = innerThread;
            }

            workingThread?.Join();
        }
    }
}
