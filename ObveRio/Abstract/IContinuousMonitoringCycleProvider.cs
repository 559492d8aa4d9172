using System.Threading;

namespace ObveRio.Abstract
{
    public interface IContinuousMonitoringCycleProvider
    {
        void ExecuteCycle(CancellationToken cancelToken);
    }
}
