using System;

namespace CalteRex.Models
{
    /// <summary>
    /// State of the Garsavia credential provider on this client, taken from the shared settings and the local
    /// registry overrides.
    /// </summary>
    public class GarsaviaProviderState
    {
        public GarsaviaProviderState()
        {
            WhitelistedCredentialProviderGuids = new Guid[0];
            OverrideWhitelistedCredentialProviderGuids = new Guid[0];
        }

        public bool GarsaviaProviderEnabled { get; set; }

        public Guid? AlternateCredentialProviderGuid { get; set; }

        public Guid? OverrideCredentialProviderGuid { get; set; }

        public Guid[] WhitelistedCredentialProviderGuids { get; set; }

        public Guid[] OverrideWhitelistedCredentialProviderGuids { get; set; }
    }
}
