using System;
using ObveRio.Models;

namespace ObveRio.Abstract
{
    /// <summary>
    /// Local TCP endpoint that the LSA password filter connects to.
    /// </summary>
    public interface IObveRioRelay
    {
        event EventHandler<RequestHandlerCompletedEventArgs> HandlerCompleted;

        void Start();
        void Stop();
    }
}
