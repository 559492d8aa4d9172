/*
 * Adds an IsDisposed flag to the Token and Cancel members of a cancellation source.
 */
using System;
using System.Threading;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface ICancellationTokenSource : IDisposable
    {
        CancellationToken Token { get; }
        bool IsDisposed { get; }
        void Cancel();
    }
}
