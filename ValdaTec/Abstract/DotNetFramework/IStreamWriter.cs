/*
 * A disposable writer that exposes only WriteLine and Flush.
 */
using System;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IStreamWriter : IDisposable
    {
        void Flush();
        void WriteLine(string text);
    }
}
