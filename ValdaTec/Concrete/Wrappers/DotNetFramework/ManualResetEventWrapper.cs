/*
 * Wraps a ManualResetEvent created unsignaled: Set releases every waiter and stays signaled until
 * Reset, and WaitOne returns false if the timeout passes first.
 */
using System;
using System.Threading;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class ManualResetEventWrapper : IManualResetEvent
    {
        /// <summary>
        /// Owned by the wrapper and released by Dispose.
        /// </summary>
        private ManualResetEvent innerEvent;

        public ManualResetEventWrapper()
        {
            innerEvent = new ManualResetEvent(false);
        }

        public void Dispose()
        {
            innerEvent.Dispose();
        }

        public bool Reset()
        {
            return innerEvent.Reset();
        }

        public bool Set()
        {
            return innerEvent.Set();
        }

        public bool WaitOne(TimeSpan timeSpan)
        {
            return innerEvent.WaitOne(timeSpan);
        }
    }
}
