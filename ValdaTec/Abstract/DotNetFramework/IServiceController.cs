/*
 * Exposes a settable service name and a read-only ServiceControllerStatus, and is disposable.
 */
using System;
using System.ServiceProcess;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IServiceController : IDisposable
    {
        string ServiceName { get; set; }
        ServiceControllerStatus Status { get; }
    }
}
