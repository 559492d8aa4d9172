/*
 * Unlike IAutoResetEvent, only a timed WaitOne is declared here.
 */
using System;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IManualResetEvent : IDisposable
    {
        bool Reset();
        bool Set();
        bool WaitOne(TimeSpan timeSpan);
    }
}
