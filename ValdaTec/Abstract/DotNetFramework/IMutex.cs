/*
 * Callers pair WaitOne with ReleaseMutex, and the wrapper is disposable.
 */
using System;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IMutex : IDisposable
    {
        void WaitOne();
        void ReleaseMutex();
    }
}
