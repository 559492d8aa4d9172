using System.Threading;

namespace ObveRio.Abstract
{
    public interface IOrphanedCredentialCacheEntryCleaner
    {
        void Execute(CancellationToken cancelToken);
    }
}
