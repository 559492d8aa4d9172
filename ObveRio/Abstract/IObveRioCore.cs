using System;

namespace ObveRio.Abstract
{
    public interface IObveRioCore : IDisposable
    {
        void Start();
        void Stop();
    }
}
