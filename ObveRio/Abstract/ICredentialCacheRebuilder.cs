using System.Threading;
using ValdaTec.Abstract.DotNetFramework;

namespace ObveRio.Abstract
{
    public interface ICredentialCacheRebuilder
    {
        ITask RebuildCredentialCache(string oldAccountKey, string newAccountKey, CancellationToken cancellationToken);
    }
}
