using System;
using System.Collections.Generic;
using CalteRex.Abstract;
using CalteRex.Models;
using ValdaTec.Abstract.DotNetFramework;

namespace CalteRex.Concrete
{
    /// <summary>
    /// Describes the credential providers registered with Windows (HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\
    /// Authentication\Credential Providers\{clsid}) together with their COM registration (HKCR\CLSID\{clsid}), and
    /// matches them with the list a credential provider filter was handed.
    /// </summary>
    public class CredentialProviderInfoCollector : ICredentialProviderInfoCollector
    {
        private const string CredentialProvidersKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers";
        private const string ClsidKey = @"CLSID";

        private readonly IRegistryOperations registryOperations;

        public CredentialProviderInfoCollector(IRegistryOperations registryOperations)
        {
            this.registryOperations = registryOperations;
        }

        public IReadOnlyList<CredentialProviderInfo> FindRegisteredCredentialProviders(uint providerCount, Guid[] providerClassIds, bool[] allowed)
        {
            var result = new List<CredentialProviderInfo>();
            var byClassId = new Dictionary<Guid, CredentialProviderInfo>();

            // the providers the filter was handed, in its order
            var filterCount = (int)Math.Min(providerCount, (uint)(providerClassIds?.Length ?? 0));
            for (var i = 0; i < filterCount; i++)
            {
                var classId = providerClassIds[i];
                if (byClassId.TryGetValue(classId, out var existing))
                {
                    existing.Allowed = (existing.Allowed ?? false) || (allowed != null && i < allowed.Length && allowed[i]);
                    continue;
                }

                var info = new CredentialProviderInfo
                {
                    ClassId = classId,
                    IsInFilterList = true,
                    FilterIndex = i,
                    Allowed = allowed != null && i < allowed.Length && allowed[i]
                };
                ReadComRegistration(info, classId.ToString("B"));
                byClassId.Add(classId, info);
                result.Add(info);
            }

            // every provider registered with Windows
            foreach (var subKeyName in registryOperations.GetHKLMSubKeyNames(CredentialProvidersKey))
            {
                if (!Guid.TryParse(subKeyName, out var classId))
                    continue;

                if (!byClassId.TryGetValue(classId, out var info))
                {
                    info = new CredentialProviderInfo { ClassId = classId };
                    ReadComRegistration(info, subKeyName);
                    byClassId.Add(classId, info);
                    result.Add(info);
                }

                var registrationKey = CredentialProvidersKey + @"\" + subKeyName;
                info.IsRegistered = true;
                info.RegisteredName = registryOperations.ReadStringFromHKLM(registrationKey, string.Empty);
                info.IsDisabled = registryOperations.ReadDWordFromHKLM(registrationKey, "Disabled", 0) != 0;
            }

            return result;
        }

        private void ReadComRegistration(CredentialProviderInfo info, string classIdText)
        {
            var classKey = ClsidKey + @"\" + classIdText;
            info.ComName = registryOperations.ReadStringFromHKCR(classKey, string.Empty, null);
            info.InprocServer = registryOperations.ReadStringFromHKCR(classKey + @"\InprocServer32", string.Empty, null);
        }
    }
}
