using System;

namespace ObveRio.Abstract
{
    public interface IObveRioCore
    {
        void Start();
        void Stop();
    }
}
