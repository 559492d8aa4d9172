using System.Threading;

namespace ObveRio.Abstract
{
    public interface ICredStoreMigrator
    {
        void Migrate(CancellationToken cancelToken);
    }
}
