/*
 * Turns one E2ERequest into an E2EResponse and observes a cancel event while doing so.
 */
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.E2E;

namespace ValdaTec.Abstract.E2E
{
    public interface IE2ERequestProcessor
    {
        E2EResponse ProcessRequest(IManualResetEvent cancelEvent, E2ERequest request);
    }
}
