using System.Threading;

namespace ObveRio.Abstract
{
    public interface IPasswordChangeFullDataIngester
    {
        void IngestFullData(CancellationToken cancelToken);
    }
}
