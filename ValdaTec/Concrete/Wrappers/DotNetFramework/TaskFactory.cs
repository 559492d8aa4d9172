using System;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    /// <summary>
    /// Creates background tasks, each on its own thread, registered with the task tracker while they run.
    /// </summary>
    public class TaskFactory : ITaskFactory
    {
        private readonly ILoggerService loggerService;
        private readonly ITaskTracker taskTracker;

        public TaskFactory(ILoggerService loggerService, ITaskTracker taskTracker)
        {
            this.loggerService = loggerService;
            this.taskTracker = taskTracker;
        }

        /// <summary>
        /// Creates a task for the action without starting it.
        /// </summary>
        public ITaskAction Create(Action action)
        {
            var task = new ThreadWrapper(loggerService, taskTracker);
            task.SetExecute(action);
            return task;
        }

        /// <summary>
        /// Creates a task for the action and starts it.
        /// </summary>
        public ITaskAction Run(Action action)
        {
            var task = Create(action);
            task.Start();
            return task;
        }

        /// <summary>
        /// Creates a task for the function and starts it; its value is in <see cref="ITaskFunc{T}.Result"/>.
        /// </summary>
        public ITaskFunc<T> Run<T>(Func<T> func)
        {
            var task = new ThreadWrapper<T>(loggerService, taskTracker);
            task.SetExecute(func);
            task.Start();
            return task;
        }
    }
}
