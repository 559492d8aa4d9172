using System.Threading;
using ValdaTec.Abstract.DotNetFramework;

namespace ObveRio.Abstract
{
    public interface IObveRioRequestHandler
    {
        ITask HandleRequest(CancellationToken cancelToken, ISocket socket);
    }
}
