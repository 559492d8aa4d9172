using System.Threading;

namespace ObveRio.Abstract
{
    public interface IServiceHealthMonitor
    {
        void ServiceStarting();
        void ServiceStopping();
        void PerformConnectivityCheck();
        void PerformCheckup(CancellationToken cancelToken);
    }
}
