using System;

namespace CalteRex.Models
{
    /// <summary>
    /// One credential provider: its registration under the Windows authentication key and its COM class, and
    /// whether a credential provider filter was handed it and allowed it.
    /// </summary>
    public class CredentialProviderInfo
    {
        public Guid ClassId { get; set; }

        /// <summary>Default value of HKLM\...\Authentication\Credential Providers\{clsid}.</summary>
        public string RegisteredName { get; set; }

        /// <summary>Default value of HKCR\CLSID\{clsid}.</summary>
        public string ComName { get; set; }

        /// <summary>Default value of HKCR\CLSID\{clsid}\InprocServer32 (the provider's DLL).</summary>
        public string InprocServer { get; set; }

        public bool IsRegistered { get; set; }

        /// <summary>The "Disabled" value of the provider's registration is non-zero.</summary>
        public bool IsDisabled { get; set; }

        /// <summary>The provider was in the list handed to the filter.</summary>
        public bool IsInFilterList { get; set; }

        /// <summary>Position in the list handed to the filter, or null when it was not in that list.</summary>
        public int? FilterIndex { get; set; }

        /// <summary>The filter's allow flag, or null when the provider was not in the list handed to the filter.</summary>
        public bool? Allowed { get; set; }
    }
}
