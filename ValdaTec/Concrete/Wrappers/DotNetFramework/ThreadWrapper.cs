using System;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    /// <summary>
    /// Runs an action on its own thread (the value-less counterpart of <see cref="ThreadWrapper{T}"/>).
    /// </summary>
    public class ThreadWrapper : ThreadWrapper<object>, ITaskAction
    {
        public ThreadWrapper(ILoggerService loggerService, ITaskTracker taskTracker)
            : base(loggerService, taskTracker)
        {
        }

        public void SetExecute(Action action)
        {
            SetExecute(() =>
            {
                action();
                return null;
            });
        }
    }
}
