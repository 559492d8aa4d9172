/*
 * Besides Start, Stop and Reset, the timed helpers run an action, a function or a task and return
 * any result.
 */
using System;
using System.Threading.Tasks;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IStopwatch
    {
        TimeSpan Elapsed { get; }
        void Reset();
        void Start();
        void Stop();
        void ExecuteTimed(Action action);
        T ExecuteTimed<T>(Func<T> func);
        Task<T> ExecuteTimedTask<T>(Task<T> task);
        string GetElapsedText();
    }
}
