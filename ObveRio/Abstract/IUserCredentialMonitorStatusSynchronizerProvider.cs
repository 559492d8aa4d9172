using System.Threading;

namespace ObveRio.Abstract
{
    public interface IUserCredentialMonitorStatusSynchronizerProvider
    {
        void Execute(CancellationToken cancelToken);
    }
}
