/*
 * Exposes the current Garsavia credential provider state and a Reset call.
 */
using CalteRex.Models;

namespace CalteRex.Abstract
{
    public interface IGarsaviaCredentialProviderStateService
    {
        GarsaviaProviderState GetGarsaviaProviderState();
        void Reset();
    }
}
