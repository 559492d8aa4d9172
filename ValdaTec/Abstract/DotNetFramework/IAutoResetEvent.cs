/*
 * Mirrors AutoResetEvent's Set, Reset and timed or untimed WaitOne, and is disposable.
 */
using System;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IAutoResetEvent : IDisposable
    {
        bool Reset();
        bool Set();
        bool WaitOne(TimeSpan timeSpan);
        bool WaitOne();
    }
}
