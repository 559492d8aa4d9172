using System;
using ZenveLin.Interop;

namespace ZenveLin.Abstract
{
    /// <summary>
    /// Array-based form of the raw-pointer filter interface. providerClassIds and allowed are
    /// indexed in step, and each must hold at least providerCount entries. Implementations only
    /// change entries of allowed. The return value is true when any entry of allowed was changed.
    /// </summary>
    public interface IGarsaviaCredentialProviderFilter
    {
        /// <summary>
        /// When a Credential Provider is connected to it will have its Filter method called
        /// for opportunistic modification of the list of happenin' Credential Providers.
        ///
        /// We explicitly want to disable Windows' password provider if we're being used
        /// so our collection of text boxes cover all usage scenarios (e.g. second screen password
        /// changing, this is how cool Microsoft technology works).
        /// </summary>
        /// <param name="cpus">Usage scenario</param>
        /// <param name="flags"></param>
        /// <param name="providerCount">Length of providerClassIds</param>
        /// <param name="providerClassIds">Providers CLSIDs</param>
        /// <param name="allowed">Whether providers are allowed. See _CREDENTIAL_PROVIDER_USAGE_SCENARIO for the bitwise flags that apply.</param>
        /// <returns></returns>
        bool Filter(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint flags, uint providerCount, Guid[] providerClassIds,
            bool[] allowed);

        /// <summary>
        /// Microsoft claims this won't get called anymore, and that Offline Credentials are somewhat obsolete now.
        /// </summary>
        /// <param name="pcpcsIn">Incoming CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION</param>
        /// <param name="pcpcsOut">Outgoing CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION</param>
        /// <returns></returns>
        int UpdateRemoteCredential(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsIn,
            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsOut);
    }
}
