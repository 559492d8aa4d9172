using System.Threading;
using ValdaTec.Models.RemoteCommands;

namespace ObveRio.Abstract
{
    public interface IRemoteCommandExecutor
    {
        void Execute(RemoteCommand command, CancellationToken cancelToken);
    }
}
