using System.Threading;

namespace ObveRio.Abstract
{
    public interface ICredentialSynchronizationProvider
    {
        void Execute(CancellationToken cancelToken);
    }
}
