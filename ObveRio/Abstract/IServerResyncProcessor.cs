using System.Threading;

namespace ObveRio.Abstract
{
    public interface IServerResyncProcessor
    {
        void ResyncOtherServers(CancellationToken cancelToken);
    }
}
