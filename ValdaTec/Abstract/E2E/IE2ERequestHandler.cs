/*
 * Handles the E2E request on one socket as an ITask that a cancel event can stop.
 */
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Abstract.E2E
{
    public interface IE2ERequestHandler
    {
        ITask HandleRequest(IManualResetEvent cancelEvent, ISocket socket);
    }
}
