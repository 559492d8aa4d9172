using System.Threading;

namespace ObveRio.Abstract
{
    public interface IServerHealthDataSynchronizer
    {
        void SynchronizeHealthStatus(CancellationToken cancelToken);
    }
}
