/*
 * A disposable reader that exposes only ReadLine and ReadToEnd, both returning strings.
 */
using System;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IStreamReader : IDisposable
    {
        string ReadLine();
        string ReadToEnd();
    }
}
