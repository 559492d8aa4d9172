/*
 * Builds a cached snapshot of the credential provider state from the shared client settings and
 * two HKLM override values, and writes part of that snapshot back to the registry.
 * GetGarsaviaProviderState computes the state on first use under a lock and returns the same
 * object until Reset clears it. Registry reads and writes therefore happen once per cache fill.
 * When no settings load, the null result is not cached, so the next call tries again.
 */
using System;
using System.Linq;
using CalteRex.Abstract;
using CalteRex.Models;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Abstract.DotNetFramework;

namespace CalteRex.Concrete
{
    public class GarsaviaCredentialProviderStateService : IGarsaviaCredentialProviderStateService
    {
        private readonly IReadOnlySharedSettingsProvider settingsProvider;
        private readonly IRegistryOperations registryOperations;
        /// <summary>
        /// Cached result. It is null before the first fill, after Reset, or after an attempt that
        /// found no settings.
        /// </summary>
        private GarsaviaProviderState currentState;
        /// <summary>
        /// Guards currentState so concurrent callers share one computation; the registry work runs
        /// while the lock is held.
        /// </summary>
        private readonly object syncObj = new object();

        public GarsaviaCredentialProviderStateService(IReadOnlySharedSettingsProvider settingsProvider,
            IRegistryOperations registryOperations)
        {
            this.settingsProvider = settingsProvider;
            this.registryOperations = registryOperations;
        }

        public void Reset()
        {
            lock (syncObj)
            {
                currentState = null;
            }
        }

        public GarsaviaProviderState GetGarsaviaProviderState()
        {
            lock (syncObj)
            {
                if (currentState == null)
                    currentState = GetGarsaviaProviderStateInternal();

                return currentState;
            }
        }

        private GarsaviaProviderState GetGarsaviaProviderStateInternal()
        {
            var settings = settingsProvider.Load();
            if (settings != null)
            {
                var state = new GarsaviaProviderState();
                // The settings store a disable flag, so enabled is its negation:
                // DisableGarsaviaCredentialProvider = true gives false, which is written below as
                // DWORD 0.
                state.GarsaviaProviderEnabled = !settings.Client.DisableGarsaviaCredentialProvider;
                // A blank or unparseable value yields null, which makes the later step delete
                // WrappedCredentialProvider instead of writing it.
                if (!string.IsNullOrWhiteSpace(settings.Client.AlternateCredentialProviderGuid) &&
                    Guid.TryParse(settings.Client.AlternateCredentialProviderGuid, out var guid))
                    state.AlternateCredentialProviderGuid = guid;
                else
                    state.AlternateCredentialProviderGuid = null;

                // The override values are only read and kept on the state; unlike the
                // settings-derived values, they are not written back to the registry here.
                var regOverrideStr =
                    registryOperations.ReadStringFromHKLM(
                        "SOFTWARE\\Garsavia\\Garsavia for Active Directory Client\\",
                        "WrappedCredentialProviderOverride");
                if (!string.IsNullOrWhiteSpace(regOverrideStr) && Guid.TryParse(regOverrideStr, out guid))
                    state.OverrideCredentialProviderGuid = guid;
                else
                    state.OverrideCredentialProviderGuid = null;

                // Entries that fail to parse are dropped without error, so ["abc", one valid GUID]
                // becomes a one-element array.
                state.WhitelistedCredentialProviderGuids = settings.Client
                                                                   .WhitelistedCredentialProviderGuids
                                                                   .Select(ConvertStrGuid).Where(y => y.HasValue)
                                                                   .Select(z => z.Value)
                                                                   .ToArray();

                var regOverrideArr =
                    registryOperations.ReadMultiStringFromHKLM(
                        "SOFTWARE\\Garsavia\\Garsavia for Active Directory Client\\",
                        "WhitelistedCredentialProvidersOverride");

                state.OverrideWhitelistedCredentialProviderGuids = regOverrideArr.Select(ConvertStrGuid)
                                                                                 .Where(y => y.HasValue)
                                                                                 .Select(z => z.Value)
                                                                                 .ToArray();

                // Mirrors the settings-derived values to the registry. An absent value deletes the
                // registry entry, so an entry left from an earlier fill does not remain.
                registryOperations.WriteDWordToHKLM(
                    "SOFTWARE\\Garsavia\\Garsavia for Active Directory Client\\",
                    "GarsaviaProviderEnabled",
                    (uint) (state.GarsaviaProviderEnabled ? 1 : 0));

                if (state.AlternateCredentialProviderGuid != null)
                {
                    registryOperations.WriteStringToHKLM(
                        "SOFTWARE\\Garsavia\\Garsavia for Active Directory Client\\",
                        "WrappedCredentialProvider",
                        state.AlternateCredentialProviderGuid.ToString());
                }
                else
                {
                    registryOperations.DeleteValueFromHKLM(
                        "SOFTWARE\\Garsavia\\Garsavia for Active Directory Client\\",
                        "WrappedCredentialProvider");
                }

                // An empty whitelist removes the value instead of writing an empty multi-string.
                if (state.WhitelistedCredentialProviderGuids.Length > 0)
                {
                    registryOperations.WriteMultiStringToHKLM(
                        "SOFTWARE\\Garsavia\\Garsavia for Active Directory Client\\",
                        "WhitelistedCredentialProviders",
                        state.WhitelistedCredentialProviderGuids.Select(x => x.ToString()).ToArray());
                }
                else
                {
                    registryOperations.DeleteValueFromHKLM(
                        "SOFTWARE\\Garsavia\\Garsavia for Active Directory Client\\",
                        "WhitelistedCredentialProviders");
                }


                return state;
            }

            return null;
        }

        /// <summary>
        /// Returns null instead of throwing, so the callers above can drop bad entries by filtering
        /// on HasValue.
        /// </summary>
        private Guid? ConvertStrGuid(string guidStr)
        {
            if (Guid.TryParse(guidStr, out var guid))
                return guid;
            return null;
        }
    }
}
