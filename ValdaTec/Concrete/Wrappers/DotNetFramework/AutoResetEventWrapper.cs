using System;
using System.Threading;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class AutoResetEventWrapper : IAutoResetEvent
    {
        private readonly AutoResetEvent innerEvent;

        public AutoResetEventWrapper()
        {
            innerEvent = new AutoResetEvent(false);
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

        public bool WaitOne()
        {
            return innerEvent.WaitOne();
        }
    }
}
