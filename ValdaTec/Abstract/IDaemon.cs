using System;
using ValdaTec.Models;
using ErrorEventArgs = ValdaTec.Models.Events.ErrorEventArgs;

namespace ValdaTec.Abstract
{
    /// <summary>
    /// A background job of the service that runs on a schedule until stopped.
    /// </summary>
    public interface IDaemon : IDisposable
    {
        event EventHandler Started;
        event EventHandler Stopped;
        event EventHandler<ErrorEventArgs> Error;

        void Start();
        void Stop();

        /// <summary>
        /// Runs the job as soon as possible, out of schedule, with the given arguments.
        /// </summary>
        void ExecuteImmediate(DaemonExecuteImmediateArgs args);
    }
}
