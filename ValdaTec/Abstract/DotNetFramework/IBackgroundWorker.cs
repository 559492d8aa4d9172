/*
 * Work and completion are reported through events that use the System.ComponentModel argument
 * types; the argument to RunWorkerAsync is optional.
 */
using System;
using System.ComponentModel;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IBackgroundWorker : IDisposable
    {
        event EventHandler<DoWorkEventArgs> DoWork;
        event EventHandler<RunWorkerCompletedEventArgs> RunWorkerCompleted;
        bool IsBusy { get; }
        void RunWorkerAsync(object arg = null);
    }
}
