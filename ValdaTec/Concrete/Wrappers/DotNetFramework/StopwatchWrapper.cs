using System;
using System.Diagnostics;
using System.Threading.Tasks;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class StopwatchWrapper : IStopwatch
    {
        private readonly Stopwatch innerStopwatch = new Stopwatch();

        public TimeSpan Elapsed => innerStopwatch.Elapsed;

        public void Reset()
        {
            innerStopwatch.Reset();
        }

        public void Start()
        {
            innerStopwatch.Start();
        }

        public void Stop()
        {
            innerStopwatch.Stop();
        }

        /// <summary>
        /// Runs the action with the stopwatch running (the time adds to <see cref="Elapsed"/>).
        /// </summary>
        public void ExecuteTimed(Action action)
        {
            innerStopwatch.Start();
            try
            {
                action();
            }
            finally
            {
                innerStopwatch.Stop();
            }
        }

        public T ExecuteTimed<T>(Func<T> func)
        {
            innerStopwatch.Start();
            try
            {
                return func();
            }
            finally
            {
                innerStopwatch.Stop();
            }
        }

        public async Task<T> ExecuteTimedTask<T>(Task<T> task)
        {
            innerStopwatch.Start();
            try
            {
                return await task.ConfigureAwait(false);
            }
            finally
            {
                innerStopwatch.Stop();
            }
        }

        public string GetElapsedText()
        {
            var elapsed = innerStopwatch.Elapsed;
            return $"{(int)elapsed.TotalHours} hour(s), {elapsed.Minutes} minute(s), {elapsed.Seconds} seconds, and {elapsed.Milliseconds} milliseconds";
        }
    }
}
