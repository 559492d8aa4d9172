/*
 * Resolves an Active Directory domain name into its DNS form, its NetBIOS (flat) form, or an LDAP
 * naming context. Both name lookups call DsGetDcName through P/Invoke, with a flag that selects
 * which form comes back. They run only through the cache: each public getter builds a key from a
 * fixed prefix plus the raw input and hands the lookup to the cache with its own caching-policy
 * value. A lookup that returns nonzero or throws logs a warning and yields the input unchanged, so
 * the lookups always return a string. The naming context is built on top of the cached DNS name.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Models;
using ValdaTec.PInvoke.NetApi32;

namespace ValdaTec.Concrete
{
    public class DomainNameConverter : IDomainNameConverter
    {
        private readonly ILoggerService loggerService;
        private readonly IDataCache cache;
        private readonly IDataCachingPolicy cachingPolicy;

        public DomainNameConverter(ILoggerService loggerService, IDataCache cache, IDataCachingPolicy cachingPolicy)
        {
            this.loggerService = loggerService;
            this.cache = cache;
            this.cachingPolicy = cachingPolicy;
        }

        public string GetDnsNameFromDomainName(string domainName)
        {
            // The distinct prefixes keep the DNS and NetBIOS results for the same input in
            // separate cache entries.
            string key = "domain-to-dns-" + domainName;
            return cache.GetItemInsertIfMiss(key, () => NormalizeDomainNameToDnsName(domainName), cachingPolicy.NormalizeDomainNameToDnsName);
        }

        public string GetNetBiosNameFromDomainName(string domainName)
        {
            string key = "domain-to-netbios-" + domainName;
            return cache.GetItemInsertIfMiss(key, () => NormalizeDomainNameToNetBiosName(domainName), cachingPolicy.NormalizeDomainNameToNetBiosName);
        }

        public string GetNamingContextFromDomainName(string domainName)
        {
            if (!string.IsNullOrWhiteSpace(domainName))
            {
                string dnsName = GetDnsNameFromDomainName(domainName);
                if (!string.IsNullOrWhiteSpace(dnsName))
                {
                    // Example: a DNS name of corp.example.com splits into corp, example and com.
                    // Each label is qualified with the DC name type, and the labels are joined by
                    // commas in the same order. RemoveEmptyEntries drops the empty label left by a
                    // trailing or doubled dot.
                    string[] domainLabels = dnsName.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                    var correctlyQualifiedDomainLabels = domainLabels
                        .Select(x => LdapStringUtils.EnsureRdnHasNameType(x, "DC"))
                        .ToArray();

                    string namingContextFromDomainName = string.Join(",", correctlyQualifiedDomainLabels);
                    return namingContextFromDomainName;
                }
            }

            // Reached for a blank input or a blank resolved name; a null input appears as empty
            // text in the message.
            throw new ArgumentException("Cannot convert '" + (domainName ?? string.Empty) + "' to naming context.", nameof(domainName));
        }

        private string NormalizeDomainNameToDnsName(string domainName)
        {
            try
            {
                // DS_RETURN_DNS_NAME asks for the domain name in DNS form. A return of 0 means
                // success; any other code falls through to the warning, and the input is returned.
                int result = NetApi32Externals.DsGetDcName(null, domainName, IntPtr.Zero, null, DSGETDCNAME_FLAGS.DS_RETURN_DNS_NAME, out var pDomainControlerInfo);
                if (result == 0)
                {
                    // The native call hands back a pointer to a DOMAIN_CONTROLLER_INFO block, and
                    // its DomainName field is read into a managed string here.
                    DOMAIN_CONTROLLER_INFO domainControllerInfo = (DOMAIN_CONTROLLER_INFO)Marshal.PtrToStructure(pDomainControlerInfo, typeof(DOMAIN_CONTROLLER_INFO));
                    loggerService.Info(LogEventCategory.PlatformInvoke, LogEventFunctionalArea.DNS, "Normalize domain name: '" + domainName + "' --> '" + domainControllerInfo.DomainName + "'"); return domainControllerInfo.DomainName;
                }
            }
            catch (Exception ex)
            {
                loggerService.Error(LogEventCategory.PlatformInvoke, LogEventFunctionalArea.DNS, ex, "Failed to obtain DNS name from domain name: " + ex.Message);
            }

            // This is the fallback for both a nonzero result and an exception. The original name
            // goes back to the cache call just like a successful result.
            loggerService.Warn(LogEventCategory.PlatformInvoke, LogEventFunctionalArea.DNS, "Cannot convert domain name: '" + domainName + "' to DNS name");
            return domainName;
        }

        private string NormalizeDomainNameToNetBiosName(string domainName)
        {
            try
            {
                // Same call as the DNS lookup but with DS_RETURN_FLAT_NAME, so DomainName holds
                // the NetBIOS name; failure handling mirrors the DNS path.
                int result = NetApi32Externals.DsGetDcName(null, domainName, IntPtr.Zero, null, DSGETDCNAME_FLAGS.DS_RETURN_FLAT_NAME, out var pDomainControlerInfo);
                if (result == 0)
                {
                    DOMAIN_CONTROLLER_INFO domainControllerInfo = (DOMAIN_CONTROLLER_INFO)Marshal.PtrToStructure(pDomainControlerInfo, typeof(DOMAIN_CONTROLLER_INFO));
                    loggerService.Info(LogEventCategory.PlatformInvoke, LogEventFunctionalArea.DNS, "Normalize domain name: '" + domainName + "' --> '" + domainControllerInfo.DomainName + "'"); return domainControllerInfo.DomainName;
                }
            }
            catch (Exception ex)
            {
                loggerService.Error(LogEventCategory.PlatformInvoke, LogEventFunctionalArea.DNS, ex, "Failed to obtain NetBios name from domain name: " + ex.Message);
            }

            loggerService.Warn(LogEventCategory.PlatformInvoke, LogEventFunctionalArea.DNS, "Cannot convert domain name: '" + domainName + "' to NetBios name");
            return domainName;
        }
    }
}
