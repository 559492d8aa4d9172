/*
 * Start returns an ITask; completion shows through a flag, an event, timed or untimed waits and an
 * exception property.
 */
using System;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface ITask
    {
        event EventHandler ThreadCompleted;

        int ManagedThreadId { get; }
        bool Completed { get; }
        Exception ExecutionError { get; }
        string OriginStackTrace { get; }

        ITask Start();
        bool WaitFor(TimeSpan timeSpan);
        void WaitFor();
    }
}
