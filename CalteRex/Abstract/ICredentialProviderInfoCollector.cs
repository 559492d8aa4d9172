/*
 * Finds registered credential providers from a provider count, their class GUIDs and allowed
 * flags.
 */
using System;
using System.Collections.Generic;
using CalteRex.Models;

namespace CalteRex.Abstract
{
    public interface ICredentialProviderInfoCollector
    {
        IReadOnlyList<CredentialProviderInfo> FindRegisteredCredentialProviders(uint providerCount, Guid[] providerClassIds, bool[] allowed);
    }
}
