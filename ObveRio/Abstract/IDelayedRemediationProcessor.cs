using System.Threading;

namespace ObveRio.Abstract
{
    public interface IDelayedRemediationProcessor
    {
        void ProcessDeferredRemediations(CancellationToken cancelToken);
    }
}
