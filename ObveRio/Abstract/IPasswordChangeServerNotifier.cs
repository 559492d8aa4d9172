using System.Threading;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ObveRio.Abstract
{
    public interface IPasswordChangeServerNotifier
    {
        void Notify(ActiveDirectoryUserCredentials credentials, CancellationToken cancelToken);
    }
}
