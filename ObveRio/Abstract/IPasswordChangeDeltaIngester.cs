using System.Threading;

namespace ObveRio.Abstract
{
    public interface IPasswordChangeDeltaIngester
    {
        void IngestDeltas(CancellationToken cancelToken);
    }
}
