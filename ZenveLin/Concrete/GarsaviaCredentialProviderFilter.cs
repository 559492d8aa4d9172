/*
 * Decides which credential providers Windows may show, using the Garsavia client settings fetched
 * on each Filter call. For logon, password change and unlock, it walks the provider CLSIDs and
 * clears the allowed flag of the system password provider or of the Garsavia provider according to
 * two settings. It then reports whether any flag changed. Any other usage scenario leaves every
 * flag as the caller set it and returns false. UpdateRemoteCredential copies its input to its
 * output and reports itself as not implemented.
 */
using System;
using System.Runtime.InteropServices;
using ZenveLin.Abstract;
using ZenveLin.Interop;
using ValdaTec.Abstract;

namespace ZenveLin.Concrete
{
    [ComVisible(false)]
    public class GarsaviaCredentialProviderFilter : IGarsaviaCredentialProviderFilter
    {
        private readonly IClientSettingsProvider settingsProvider;

        private readonly ILoggerService loggerService;

        public GarsaviaCredentialProviderFilter(IClientSettingsProvider settingsProvider, ILoggerService loggerService) {
            this.settingsProvider = settingsProvider;
            this.loggerService = loggerService;
        }

        /// <summary>
        /// providerClassIds and allowed must each hold at least providerCount entries, since both
        /// are indexed from 0 to providerCount - 1. Entries are only ever set to false, never back
        /// to true.
        /// </summary>
        public bool Filter(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint flags, uint providerCount, Guid[] providerClassIds, bool[] allowed) {
            loggerService.Trace($"Enter {GetType().Name}.{nameof(Filter)} {nameof(cpus)}: {cpus}, {nameof(flags)}: {flags}, {nameof(providerCount)}: {providerCount}");

            bool modified = false;

            var clientSettings = settingsProvider.GetGarsaviaClientSettings();

            switch(cpus) {
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                    // CLSIDs are compared as strings ignoring case; a CLSID matching neither known
                    // provider keeps the flag the caller gave it.
                    for(uint i = 0; i < providerCount; i++) {
                        // System password provider?
                        // Disable the system one if we're filtering our own and the Windows one is enabled
                        if (String.Equals(providerClassIds[i].ToString(), ComConstants.SystemPasswordCredentialProviderClsid.ToString(), StringComparison.CurrentCultureIgnoreCase)) {
                            // The system provider is hidden only when the Garsavia provider stays
                            // enabled and the setting asks for it, which leaves the system
                            // provider available whenever the Garsavia provider is disabled.
                            if (!clientSettings.DisableGarsaviaCredentialProvider && clientSettings.DisableSystemPasswordCredentialProvider) {
                                loggerService.Info($"{nameof(cpus)} is {cpus} - Disallowing system password provider ({ComConstants.SystemPasswordCredentialProviderClsid})");
                                allowed[i] = false;

                                modified = true;
                            }
                            else {
                                loggerService.Info($"Allowing system password provider.");
                            }
                        }
                        else if (String.Equals(providerClassIds[i].ToString(), ComConstants.GarsaviaCredentialProviderClsid.ToString(), StringComparison.CurrentCultureIgnoreCase)) {
                            if (clientSettings.DisableGarsaviaCredentialProvider) {
                                loggerService.Info($"{nameof(cpus)} is {cpus} - Disallowing Garsavia password provider ({ComConstants.GarsaviaCredentialProviderClsid})");
                                allowed[i] = false;

                                modified = true;
                            }
                            else {
                                loggerService.Info($"Allowing Garsavia password provider.");
                            }
                        }
                    }

                    break;
            }

            return modified;
        }

        /// <summary>
        /// The output is set to a copy of the input so the out parameter is assigned before
        /// E_NOTIMPL is returned.
        /// </summary>
        public int UpdateRemoteCredential(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsIn, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsOut) {
            loggerService.Trace($"Enter {GetType().Name}.{nameof(UpdateRemoteCredential)}");
            pcpcsOut = pcpcsIn;
            return HResult.E_NOTIMPL;
        }
    }
}
