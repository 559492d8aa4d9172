using System.Threading;

namespace ObveRio.Abstract
{
    public interface IRemoteCommandQueueProcessor
    {
        void ProcessQueue(CancellationToken cancelToken);
    }
}
