/*
 * Adapts a BackgroundWorker to IBackgroundWorker: the constructor subscribes to the inner worker's
 * DoWork and RunWorkerCompleted and re-raises each with the wrapper as sender and the same event
 * args, so a Result or Cancel set by a DoWork handler still reaches RunWorkerCompleted. Dispose
 * disposes the inner worker.
 */
using System;
using System.ComponentModel;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class BackgroundWorkerWrapper : IBackgroundWorker
    {
        private readonly BackgroundWorker innerWorker;

        public event EventHandler<DoWorkEventArgs> DoWork;
        public event EventHandler<RunWorkerCompletedEventArgs> RunWorkerCompleted;

        public bool IsBusy => innerWorker.IsBusy;

        public BackgroundWorkerWrapper(BackgroundWorker innerWorker)
        {
            this.innerWorker = innerWorker;

            HookEvents();
        }

        public void Dispose()
        {
            innerWorker.Dispose();
        }

        /// <summary>
        /// A null arg starts the worker with no argument, leaving DoWorkEventArgs.Argument null
        /// either way.
        /// </summary>
        public void RunWorkerAsync(object arg = null)
        {
            if (arg != null)
            {
                innerWorker.RunWorkerAsync(arg);
            }
            else
            {
                innerWorker.RunWorkerAsync();
            }
        }

        private void HookEvents ()
        {
            innerWorker.DoWork += InnerWorker_DoWork;
            innerWorker.RunWorkerCompleted += InnerWorker_RunWorkerCompleted;
        }

        private void InnerWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RunWorkerCompleted?.Invoke(this, e);
        }

        private void InnerWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            DoWork?.Invoke(this, e);
        }
    }
}
