/*
 * Gives the program one gateway to Active Directory over LDAP. Public calls find a domain from a
 * DN's naming context, from an explicit name, or from the machine's joined domain via WMI. They
 * take a pooled session from the session manager, run the LDAP API provider call inside the
 * resilient executor, and dispose the session afterwards. Searches routed through
 * SearchByExtendedDn or PagedSearchInternal screen their results: entries with the \0ACNF:
 * conflict marker are held back and handed to a background task that deletes them only when
 * running as LocalSystem, and CN=TRASH-/CN=FREE- entries are dropped. Writes modify an object or
 * create it along with any missing parents, and a successful modify evicts the cached url payload
 * for that DN. Naming contexts, domain attributes and fine-grained policies are cached, and search
 * statistics, when captured, are reported through an event and the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.DirectoryServices;
using System.Security.AccessControl;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Management;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract;
using ValdaTec.Abstract.Ldap;
using ValdaTec.Exceptions.Ldap;
using ValdaTec.Models;
using ValdaTec.Models.Events;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.Ldap;
using ValdaTec.Models.Ldap.Filters;
using static ValdaTec.PInvoke.Wldap32.Wldap32Types;
using ILdapApiProvider = ValdaTec.Abstract.Ldap.ILdapApiProvider;

using Newtonsoft.Json;


namespace ValdaTec.Concrete.ActiveDirectory
{
    /// <summary>
    /// The only mutable state owned here is the set of monitored container DNs. Everything else,
    /// including sessions, caching, retries, security changes and logging, is delegated to the
    /// injected services.
    /// </summary>
    public class AdDataAccessProvider : IAdDataAccessProvider
    {
        private readonly ILdapApiProvider ldapApiProvider;
        /// <summary>
        /// Shared store for naming contexts, domain attributes, fine-grained policies and url
        /// payloads read with a ttl. GetItemInsertIfMiss runs its loader only on a miss and stores
        /// the result under the given key.
        /// </summary>
        private readonly IDataCache cache;
        
        /// <summary>
        /// Supplies the cache lifetimes for naming contexts, domain-level attributes and
        /// fine-grained password policy settings.
        /// </summary>
        private readonly IDataCachingPolicy cachingPolicy;
        /// <summary>
        /// Hands out pooled sessions per domain, and the standalone session PerformLdapPing uses.
        /// It also holds the default timeouts and page size that the properties below forward to.
        /// </summary>
        private readonly IAdDataAccessSessionManager sessionManager;
        private readonly IDomainNameConverter domainNameConverter;
        private readonly ITaskFactory taskFactory;
        private readonly ILoggerService loggerService;
        private readonly IAdObjectSecurity adObjectSecurity;
        private readonly IGarsaviaApplicationDataSecurer objectSecurer;
        /// <summary>
        /// Public operations either run inside Execute with the WAIT_AND_RETRY_IF_RETRYABLE key and
        /// a "ClassName.Method" label, or delegate to one that does. PerformLdapPing and the
        /// conflict path of MoveOrRename are the exceptions. Argument checks placed before Execute
        /// therefore fail at once instead of passing through it.
        /// </summary>
        private readonly IResilientActionExecutor resilientActionExecutor;
        /// <summary>
        /// Consulted only by GetJoinedDomainIfNullOrEmpty, to find the machine's joined domain when
        /// a caller gives no domain name.
        /// </summary>
        private readonly IWmiQueryProvider wmiQueryProvider;

        /// <summary>
        /// Normalized container DNs already announced through ContainerChangeMonitoringRequired.
        /// The comparer ignores case, so DNs that differ only in case are announced once. Entries
        /// are added and never removed, so each DN is announced at most once per instance.
        /// </summary>
        private readonly HashSet<string> containerDnsRequiringMonitoring;


        /// <summary>
        /// Decides whether the process counts as LocalSystem. Conflict-object cleanup and the
        /// no-such-object checker both consult it through IsCurrentUserLocalSystem. Replacing it
        /// changes both behaviours, for example to force either answer.
        /// </summary>
        public Func<bool> IsCurrentUserLocalSystemFunc { get; set; } = IsCurrentUserLocalSystemDefaultFunc;


        public AdDataAccessProvider(
            ILdapApiProvider ldapApiProvider,
            IDataCache cache,
            IDataCachingPolicy cachingPolicy,
            IAdDataAccessSessionManager sessionManager,
            IDomainNameConverter domainNameConverter,
            ITaskFactory taskFactory,
            ILoggerService loggerService,
            IAdObjectSecurity adObjectSecurity,
            IGarsaviaApplicationDataSecurer objectSecurer,
            IResilientActionExecutor resilientActionExecutor,
            IWmiQueryProvider wmiQueryProvider)
        {
            this.ldapApiProvider = ldapApiProvider;
            this.cache = cache;
            
            this.cachingPolicy = cachingPolicy;
            this.sessionManager = sessionManager;
            this.domainNameConverter = domainNameConverter;
            this.taskFactory = taskFactory;
            this.loggerService = loggerService;
            this.adObjectSecurity = adObjectSecurity;
            this.objectSecurer = objectSecurer;
            this.resilientActionExecutor = resilientActionExecutor;
            this.wmiQueryProvider = wmiQueryProvider;

            containerDnsRequiringMonitoring = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        }


        /// <summary>
        /// Raised from DumpStatsAction for each search whose statistics the provider reports.
        /// Handlers get the raw statistics and whether the search was judged expensive or
        /// inefficient.
        /// </summary>
        public event EventHandler<AdSearchStatsEventArgs> LdapSearchWithStatsExecuted;

        /// <summary>
        /// Raised from ReadUrlPayload the first time a given normalized container DN is read with a
        /// ttl.
        /// </summary>
        public event EventHandler<AdObjectChangeMonitoringRequiredEventArgs> ContainerChangeMonitoringRequired;

        /// <summary>
        /// Reads and writes go straight to the session manager. This class keeps no copy of the
        /// timeouts or the page size.
        /// </summary>
        public TimeSpan DefaultConnectTimeout
        {
            get { return sessionManager.DefaultConnectTimeout; }
            set { sessionManager.DefaultConnectTimeout = value; }
        }

        public TimeSpan DefaultSearchTimeout
        {
            get { return sessionManager.DefaultSearchTimeout; }
            set { sessionManager.DefaultSearchTimeout = value; }
        }

        public uint DefaultSearchPageSize
        {
            get { return sessionManager.DefaultSearchPageSize; }
            set { sessionManager.DefaultSearchPageSize = value; }
        }

        /// <summary>
        /// Passed to the provider on every search made here. When true, the provider hands
        /// collected statistics to DumpStatsAction.
        /// </summary>
        public bool CaptureSearchStats { get; set; }


        /// <summary>
        /// Probes a domain with a standalone session rather than a pooled one, reading
        /// defaultNamingContext from the root entry (empty base, base scope). Returns true when
        /// that value is non-blank, and false when it is blank or absent. Throws when the root
        /// entry itself does not come back. This runs once, outside the resilient executor.
        /// </summary>
        public bool PerformLdapPing(string domainName, TimeSpan connectTimeout, TimeSpan searchTimeout)
        {
            // ReSharper disable once CA1062
            domainName = GetJoinedDomainIfNullOrEmpty(domainName);

            // The session is built for this probe with the caller's timeouts, not the session
            // manager's defaults, and is disposed when the block ends.
            using (var freeSession = sessionManager.CreateStandaloneSession(new AdDataAccessSessionOptions(domainName, new string[0], null, null, connectTimeout, searchTimeout, 999u)))
            {
                var searchResults = ldapApiProvider.Search(freeSession.SessionHandle,
                    string.Empty,
                    global::System.DirectoryServices.SearchScope.Base,
                    "(objectClass=*)",
                    freeSession.SearchTimeout,
                    new[] {"defaultNamingContext"},
                    CaptureSearchStats,
                    null,
                    DumpStatsAction,
                    CancellationToken.None)
                    .FirstOrDefault();

                if (searchResults != null)
                {
                    var val = searchResults.Attributes["defaultNamingContext"]?.Value?.AsString();

                    return !string.IsNullOrWhiteSpace(val);
                }

                // Reached only when the root-entry search produced no entry at all.
                throw new ApplicationException("Cannot obtain the domain default naming context. $" + Environment.MachineName + " does not appear to be joined to a domain.");
            }
        }

        /// <summary>
        /// A null or blank name resolves to the joined domain inside the retried action, so the
        /// resolved name forms the cache key, e.g. domain-naming-contexts-corp.example.com. The
        /// loader contacts the directory only on a cache miss.
        /// </summary>
        public DomainNamingContexts GetDomainNamingContexts(string domainName = null)
        {
            return resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".GetDomainNamingContexts", () =>
            {
                // ReSharper disable once CA1062
                domainName = GetJoinedDomainIfNullOrEmpty(domainName);

                return cache.GetItemInsertIfMiss("domain-naming-contexts-" + domainName, () => GetDomainNamingContextsInternal(domainName), cachingPolicy.NamingContexts);
            });
        }

        /// <summary>
        /// On a miss the loader calls GetDomainNamingContexts itself. One call can therefore fill
        /// two cache entries for the domain, each with its own lifetime.
        /// </summary>
        public DomainAttributes GetDomainAttributes(string domainName = null)
        {
            return resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".GetDomainAttributes", () =>
            {
                // ReSharper disable once CA1062
                domainName = GetJoinedDomainIfNullOrEmpty(domainName);

                return cache.GetItemInsertIfMiss("domain-level-attributes-" + domainName, () => GetDomainAttributesInternal(domainName), cachingPolicy.DomainLevelAttributes);
            });
        }

        /// <summary>
        /// The PSO DN string itself is the cache key, with no prefix. Only callers passing the
        /// identical DN string share an entry.
        /// </summary>
        public WindowsDomainPasswordPolicySettings GetFineGrainedPasswordPolicySettings(string psoDn)
        {
            return resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".GetFineGrainedPasswordPolicySettings", () =>
            {
                return cache.GetItemInsertIfMiss(psoDn, () => GetFineGrainedPasswordPolicySettingsInternal(psoDn), cachingPolicy.FineGrainedPasswordPolicySettingsReadFromWindows);
            });
        }

        /// <summary>
        /// The domain to connect to comes from the DN's own naming context, e.g.
        /// CN=X,DC=corp,DC=example connects to corp.example. A blank DN throws ArgumentException
        /// from GetDomainDnsNameFromDn.
        /// </summary>
        public bool ObjectExists(string dn)
        {
            return resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".ObjectExists", () =>
            {
                using (var session = GetSessionFromPool(GetDomainDnsNameFromDn(dn)))
                {
                    return ObjectExistsInternal(session.SessionHandle, session.SearchTimeout, dn);
                }
            });
        }

        /// <summary>
        /// The object is addressed by the extended DN form &lt;SID=...&gt;, so its location in the
        /// tree need not be known. A blank domain name falls back to the joined domain.
        /// </summary>
        public bool ObjectExists(string domainName, SecurityIdentifier sid)
        {
            return resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".ObjectExists", () =>
            {
                // ReSharper disable once CA1062
                domainName = GetJoinedDomainIfNullOrEmpty(domainName);

                using (var session = GetSessionFromPool(domainName))
                {
                    return ObjectExistsInternal(session.SessionHandle, session.SearchTimeout, $"<SID={sid}>");
                }
            });
        }

        /// <summary>
        /// The Guid is passed through Utilities.GetReformattedObjectGuid before it is placed in
        /// &lt;GUID=...&gt;. The string overload below uses its parsed value unchanged, so the two
        /// overloads are not interchangeable for the same GUID text.
        /// </summary>
        public bool ObjectExists(string domainName, Guid guid)
        {
            return resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".ObjectExists", () =>
            {
                // ReSharper disable once CA1062
                domainName = GetJoinedDomainIfNullOrEmpty(domainName);

                using (var session = GetSessionFromPool(domainName))
                {
                    var reformmattedGuid = Utilities.GetReformattedObjectGuid(guid.ToString("N"));

                    return ObjectExistsInternal(session.SessionHandle, session.SearchTimeout, $"<GUID={reformmattedGuid:N}>");
                }
            });
        }

        /// <summary>
        /// The string is parsed before the executor runs, so a malformed value throws
        /// ArgumentException at once and is never retried.
        /// </summary>
        public bool ObjectExists(string domainName, string nativeGuid)
        {
            if (!Guid.TryParse(nativeGuid, out var parsedGuid))
                throw new ArgumentException("Invalid native guid value", nameof(nativeGuid));

            return resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".ObjectExists", () =>
            {
                // ReSharper disable once CA1062
                domainName = GetJoinedDomainIfNullOrEmpty(domainName);

                using (var session = GetSessionFromPool(domainName))
                {
                    return ObjectExistsInternal(session.SessionHandle, session.SearchTimeout, $"<GUID={parsedGuid:N}>");
                }
            });
        }

        /// <summary>
        /// Marks an object instead of deleting it. The first RDN is renamed in place with a TRASH-
        /// prefix under the same parent, e.g. CN=Job1,CN=Jobs,DC=corp becomes
        /// CN=TRASH-Job1,CN=Jobs,DC=corp. Child listings and screened searches skip CN=TRASH-
        /// entries afterwards.
        /// </summary>
        public void SoftDeleteObject(string dn)
        {
            resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".SoftDeleteObject", () =>
            {
                using (var session = GetSessionFromPool(GetDomainDnsNameFromDn(dn)))
                {
                    var dnObj = DistinguishedName.Create(dn);

                    // The new RDN reuses the original naming attribute type, so OU=Foo becomes
                    // OU=TRASH-Foo, not CN=TRASH-Foo.
                    ldapApiProvider.MoveOrRename(session.SessionHandle, dnObj.ToString(), dnObj[0].NameType + "=TRASH-" + dnObj[0].Value, dnObj.GetParentDnString());
                }
            });
        }

        /// <summary>
        /// DeleteObjectInternal rejects DNs directly under the naming context before anything is
        /// sent. The recursive flag is passed to the provider with the session's page size and
        /// timeout.
        /// </summary>
        public void DeleteObject(string dn, bool recursive)
        {
            resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".DeleteObject", () =>
            {
                using (var session = GetSessionFromPool(GetDomainDnsNameFromDn(dn)))
                {
                    DeleteObjectInternal(session, dn, recursive);
                }
            });
        }

        /// <summary>
        /// Conflict objects are matched by the \0ACNF: marker regardless of case and are never
        /// renamed. For them the method returns at once with the DN the rename would have produced:
        /// newRdn CN=X and parent CN=P,DC=corp give CN=X,CN=P,DC=corp.
        /// </summary>
        public string MoveOrRename(string dn, string newRdn, string newParentDn)
        {
            if (dn.ToUpper().Contains("\\0ACNF:"))
            {
                // The background read goes through SearchByExtendedDn, which routes conflict
                // entries found in its results to DeleteConflictObjectsInternal. Reading the
                // object is how this path gets it removed.
                taskFactory.Run(() =>
                {
                    GetObjectByDn(dn, new[] { "url" }); // If cannot access a conflict object LDAP throws an exception that can be safely ignored.
                });

                return newRdn + "," + newParentDn;
            }

            // For ordinary DNs the provider performs the move or rename, and its string result is
            // returned unchanged.
            return resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".MoveOrRename", () =>
            {
                using (var session = GetSessionFromPool(GetDomainDnsNameFromDn(dn)))
                {
                    return ldapApiProvider.MoveOrRename(session.SessionHandle, dn, newRdn, newParentDn);
                }
            });
        }

        /// <summary>
        /// Does a base-scope search on &lt;GUID=...&gt;, so at most the object itself comes back.
        /// SearchByExtendedDn drops conflict, CN=TRASH- and CN=FREE- entries, so null is returned
        /// for those even when they exist. A malformed GUID string throws before any retrying.
        /// </summary>
        public LdapDirectoryObject GetObjectByNativeGuid(string domainName, string nativeGuid, IEnumerable<string> requiredAttributes)
        {
            if (!Guid.TryParse(nativeGuid, out var parsedGuid))
                throw new ArgumentException("Invalid native guid value", nameof(nativeGuid));

            return resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".GetObjectByNativeGuid", () =>
            {
                // ReSharper disable once CA1062
                domainName = GetJoinedDomainIfNullOrEmpty(domainName);

                return SearchByExtendedDn(domainName, $"<GUID={parsedGuid:N}>", global::System.DirectoryServices.SearchScope.Base, "(objectClass=*)", requiredAttributes, CancellationToken.None).FirstOrDefault();
            });
        }

        /// <summary>
        /// Same lookup as GetObjectByNativeGuid, except the Guid is first passed through
        /// Utilities.GetReformattedObjectGuid.
        /// </summary>
        public LdapDirectoryObject GetObjectByGuid(string domainName, Guid objectGuid, IEnumerable<string> requiredAttributes)
        {
            return resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".GetObjectByGuid", () =>
            {
                // ReSharper disable once CA1062
                domainName = GetJoinedDomainIfNullOrEmpty(domainName);

                var reformmattedGuid = Utilities.GetReformattedObjectGuid(objectGuid.ToString("N"));

                return SearchByExtendedDn(domainName, $"<GUID={reformmattedGuid:N}>", global::System.DirectoryServices.SearchScope.Base, "(objectClass=*)", requiredAttributes, CancellationToken.None).FirstOrDefault();
            });
        }

        /// <summary>
        /// Base-scope lookup on &lt;SID=...&gt;. It yields null when nothing is found or the only
        /// entry is screened out.
        /// </summary>
        public LdapDirectoryObject GetObjectBySid(string domainName, SecurityIdentifier sid, IEnumerable<string> requiredAttributes)
        {
            return resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".GetObjectBySid", () =>
            {
                // ReSharper disable once CA1062
                domainName = GetJoinedDomainIfNullOrEmpty(domainName);

                return SearchByExtendedDn(domainName, $"<SID={sid}>", global::System.DirectoryServices.SearchScope.Base, "(objectClass=*)", requiredAttributes, CancellationToken.None).FirstOrDefault();
            });
        }

        /// <summary>
        /// Not wrapped itself: Search validates the DN, and SearchByExtendedDn supplies the
        /// retrying and screening. FirstOrDefault yields null when no entry survives.
        /// </summary>
        public LdapDirectoryObject GetObjectByDn(string dn, IEnumerable<string> requiredAttributes)
        {
            return Search(dn, global::System.DirectoryServices.SearchScope.Base, "(objectClass=*)", requiredAttributes, CancellationToken.None).FirstOrDefault();
        }

        /// <summary>
        /// With a ttl, the payload is cached under a key built from the normalized DN, and the DN
        /// is registered for change monitoring. Without a ttl, every call reads from the directory
        /// and neither cache nor monitoring is touched. SetObjectAttributesInternal evicts the same
        /// key after a successful modify, so the next cached read reloads.
        /// </summary>
        public T ReadUrlPayload<T>(string dn, TimeSpan? ttl = null) where T : class
        {
            return resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".ReadUrlPayload", () =>
            {
                //Special handling for container objects, they need caching and monitoring for when the ratchet needs to update the cache
                if (ttl.HasValue)
                {
                    //Ensure the normalized format of the DN is in the HashedSet
                    var normalizedDn = DistinguishedName.Create(dn).ToString();
                    // Registration runs on every ttl read, before the cache lookup. The event
                    // fires only the first time for a given DN.
                    ContainerDnRequiresMonitoring(normalizedDn);

                    var key = Utilities.GetAdContainerCacheKey(normalizedDn);

                    //Use the core flow of the caching provider to insert the container into the cache
                    return cache.GetItemInsertIfMiss(key, () => ReadUrlPayloadInternal<T>(normalizedDn), ttl);
                }

                return ReadUrlPayloadInternal<T>(dn);
            });
        }

        /// <summary>
        /// The internal method strips objectClass, tries a modify, and creates the object only if
        /// the directory reports it missing.
        /// </summary>
        public void SetObjectAttributes(string dn, params LdapDirectoryObjectAttribute[] attributes)
        {
            resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".SetObjectAttributes", () =>
            {
                using (var session = GetSessionFromPool(GetDomainDnsNameFromDn(dn)))
                {
                    SetObjectAttributesInternal(session.SessionHandle, dn, attributes);
                }
            });
        }

        /// <summary>
        /// Serializes data to indented JSON with the shared serializer settings and stores it as
        /// the single string value of url. No objectClass is supplied, so a missing object is
        /// created as a plain container, and any missing parents are created as containers too.
        /// </summary>
        public void WriteUrlPayload<T>(string dn, T data) where T : class
        {
            resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".WriteUrlPayload", () =>
            {
                using (var session = GetSessionFromPool(GetDomainDnsNameFromDn(dn)))
                {
                    // ReSharper disable once CA1062
                    var json = JsonConvert.SerializeObject(data, JsonHelpers.GetSerializerSettings(Formatting.Indented));
                    var attributes = new[]
                    {
                        new LdapDirectoryObjectAttribute(
                            "url",
                            new[] { LdapDirectoryObjectAttributeTypeAwareValue.FromKindAndValue(LdapAttributeValueKind.String, json) })
                    };

                    SetObjectAttributesInternal(session.SessionHandle, dn, attributes);
                }
            });
        }

        /// <summary>
        /// The default filter keeps only entries whose cn does not start with FREE- or TRASH-,
        /// searched one level below dn.
        /// </summary>
        public IReadOnlyList<LdapDirectoryObject> GetChildObjects(string dn, IEnumerable<string> requiredAttributes)
        {
            var filter = new LdapFilterBuilder();

            // For the immediate sub-tree, don't get free and trash objects
            filter.UsingOperator(LdapFilterExpressionOperator.And)
                .AddCriterion("cn", LdapFilterCriterionOperator.Not | LdapFilterCriterionOperator.StartsWith, "FREE-")
                .AddCriterion("cn", LdapFilterCriterionOperator.Not | LdapFilterCriterionOperator.StartsWith, "TRASH-");

            return GetChildObjects(dn, filter.Build(), requiredAttributes);
        }

        /// <summary>
        /// Fixes the scope to one level and runs without cancellation.
        /// </summary>
        public IReadOnlyList<LdapDirectoryObject> GetChildObjects(string dn, string filter, IEnumerable<string> requiredAttributes)
        {
            return GetChildObjects(dn, global::System.DirectoryServices.SearchScope.OneLevel, filter, requiredAttributes, CancellationToken.None);
        }

        /// <summary>
        /// Calls the provider's paged search directly, not PagedSearchInternal. Conflict, TRASH-
        /// and FREE- entries are therefore not screened here, and no conflict cleanup is scheduled;
        /// the caller's filter is the only screen.
        /// </summary>
        public IReadOnlyList<LdapDirectoryObject> GetChildObjects(string dn, global::System.DirectoryServices.SearchScope scope, string filter, IEnumerable<string> requiredAttributes, CancellationToken cancelToken)
        {
            return resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".GetChildObjects", () =>
            {
                using (var session = GetSessionFromPool(GetDomainDnsNameFromDn(dn)))
                {
                    // Created inside the retried action, so each attempt starts from an empty list
                    // rather than appending to an earlier partial result.
                    var result = new List<LdapDirectoryObject>();

                    ldapApiProvider.PagedSearch(
                        session.SessionHandle,
                        dn,
                        scope,
                        filter,
                        session.SearchPageSize,
                        session.SearchTimeout,
                        requiredAttributes,
                        CaptureSearchStats,
                        DumpStatsAction,
                        rec => { result.Add(rec); },
                        cancelToken);

                    return result;
                }
            });
        }

        /// <summary>
        /// This is the only public method that can let CN=FREE- and CN=TRASH- entries through, via
        /// includeFreeAndTrash. Conflict entries are withheld and scheduled for deletion either
        /// way.
        /// </summary>
        public void EnumerateAllChildObjects(string dn, global::System.DirectoryServices.SearchScope scope, string filter, IEnumerable<string> requiredAttributes, CancellationToken cancelToken, bool includeFreeAndTrash, Action<LdapDirectoryObject> recordFoundAction)
        {
            resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".EnumerateAllChildObjects", () =>
            {
                using (var session = GetSessionFromPool(GetDomainDnsNameFromDn(dn)))
                {
                    PagedSearchInternal(session, dn, scope, filter, requiredAttributes, recordFoundAction, includeFreeAndTrash, cancelToken);
                }
            });
        }


        /// <summary>
        /// Uses the same FREE-/TRASH- cn filter as GetChildObjects, so soft-deleted children yield
        /// no payloads.
        /// </summary>
        public IReadOnlyList<T> ReadChildUrlPayloads<T>(string dn, int limit = 0) where T : class
        {
            var filter = new LdapFilterBuilder();

            // For the immediate sub-tree, don't get free and trash objects
            filter.UsingOperator(LdapFilterExpressionOperator.And)
                .AddCriterion("cn", LdapFilterCriterionOperator.Not | LdapFilterCriterionOperator.StartsWith, "FREE-")
                .AddCriterion("cn", LdapFilterCriterionOperator.Not | LdapFilterCriterionOperator.StartsWith, "TRASH-");

            return ReadChildUrlPayloads<T>(dn, filter.Build(), limit);
        }

        /// <summary>
        /// Reads the url attribute of each direct child and keeps the non-null payloads. A positive
        /// limit cancels the search once that many are collected; 0 or a negative value means no
        /// cap. Example: limit 3, with children yielding payload, null, payload, payload, stops
        /// after the fourth child and returns three items.
        /// </summary>
        public IReadOnlyList<T> ReadChildUrlPayloads<T>(string dn, string filter, int limit = 0) where T : class
        {
            return resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".ReadChildUrlPayloads", () =>
            {
                using (var cancelTokenSrc = new CancellationTokenSource())
                using (var session = GetSessionFromPool(GetDomainDnsNameFromDn(dn)))
                {
                    var result = new List<T>();

                    PagedSearchInternal(session, dn, global::System.DirectoryServices.SearchScope.OneLevel, filter, new[] { "url" }, rec =>
                    {
                        // rec?. skips a null record instead of throwing; records whose payload
                        // comes back null are not counted toward the limit.
                        var oneEntryUrl = rec?.ReadUrlPayload<T>();
                        if (oneEntryUrl != null)
                        {
                            result.Add(oneEntryUrl);
                        }

                        // The check is an equality, so it fires exactly when the count reaches the
                        // limit. Cancelling this token also means the conflict cleanup that
                        // PagedSearchInternal schedules with it finds the token cancelled and
                        // deletes nothing.
                        if (limit > 0 && result.Count == limit)
                        {
                            cancelTokenSrc.Cancel();
                        }
                    }, false, cancelTokenSrc.Token);

                    return result;
                }
            });
        }


        /// <summary>
        /// Searches from an explicit base, which may be an extended &lt;GUID=...&gt; or
        /// &lt;SID=...&gt; form, against the named domain. Both arguments are checked before the
        /// executor, so blank values throw ArgumentException without retrying. The returned list
        /// excludes conflict entries and any DN starting with CN=TRASH- or CN=FREE-.
        /// </summary>
        public IReadOnlyList<LdapDirectoryObject> SearchByExtendedDn(string domainName,
            string searchBase,
            global::System.DirectoryServices.SearchScope scope,
            string filter,
            IEnumerable<string> requiredAttributes,
            CancellationToken cancelToken)
        {
            if (string.IsNullOrWhiteSpace(domainName))
            {
                throw new ArgumentException(@"Missing required value.", nameof(domainName));
            }

            if (string.IsNullOrWhiteSpace(searchBase))
            {
                throw new ArgumentException(@"Missing required value.", nameof(searchBase));
            }

            return resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".SearchByExtendedDn", () =>
            {
                using (var session = GetSessionFromPool(domainName))
                {
                    // The checker lambda is handed to the provider together with this session and
                    // the search base, so any probing it does uses the same connection and
                    // timeout.
                    var searchResults = (IReadOnlyList<LdapDirectoryObject>) ldapApiProvider.Search(
                        session.SessionHandle,
                        searchBase,
                        scope,
                        filter,
                        session.SearchTimeout,
                        requiredAttributes,
                        CaptureSearchStats,
                        () => TreatNoSuchObjectAsInsufficientRightsChecker(session.SessionHandle, session.SearchTimeout, searchBase),
                        DumpStatsAction,
                        cancelToken);

                    var cnfAdObjectsToRemove = new List<LdapDirectoryObject>();
                    var returnResults = new List<LdapDirectoryObject>();

                    // Conflict entries are checked first, so a conflict DN is routed to cleanup
                    // even if it also starts with CN=TRASH-. The TRASH-/FREE- test looks only at
                    // the DN prefix, so an entry named with OU= passes through.
                    foreach (var currentObject in searchResults)
                    {
                        var upperDn = currentObject.DistinguishedName.ToUpper();

                        if (upperDn.Contains("\\0ACNF:"))
                        {
                            cnfAdObjectsToRemove.Add(currentObject);
                        }
                        else if(!upperDn.StartsWith("CN=TRASH-") && !upperDn.StartsWith("CN=FREE-"))
                        {
                            returnResults.Add(currentObject);
                        }
                    }

                    // Scheduled even when the list is empty; DeleteConflictObjectsInternal then
                    // returns at once. The task opens its own pooled session, and the caller gets
                    // its results without waiting for cleanup.
                    taskFactory.Run(() => DeleteConflictObjectsInternal(domainName, cancelToken, cnfAdObjectsToRemove.ToArray()));

                    return returnResults;
                }
            });
        }


        /// <summary>
        /// Derives the domain from the DN text, which is why extended &lt;...&gt; bases are refused
        /// here. SearchByExtendedDn with an explicit domain accepts them.
        /// </summary>
        public IReadOnlyList<LdapDirectoryObject> Search(string searchBase,
            global::System.DirectoryServices.SearchScope scope,
            string filter,
            IEnumerable<string> requiredAttributes,
            CancellationToken cancelToken)
        {
            if (string.IsNullOrWhiteSpace(searchBase))
            {
                throw new ArgumentException(@"Missing required value.", nameof(searchBase));
            }
            if (searchBase.TrimStart().StartsWith("<"))
            {
                throw new ArgumentException(@"Extended Syntax distinguished names are not supported on this overload.", nameof(searchBase));
            }
            
            var domainName = GetDomainDnsNameFromDn(searchBase);

            return SearchByExtendedDn(domainName, searchBase, scope, filter, requiredAttributes, cancelToken);
        }


        /// <summary>
        /// Unlike Search, the domain is derived inside the retried action, and results stream to
        /// recordFoundAction page by page instead of being collected. FREE- and TRASH- entries are
        /// always dropped here.
        /// </summary>
        public void PagedSearch(string searchBase,
            global::System.DirectoryServices.SearchScope scope,
            string filter,
            IEnumerable<string> requiredAttributes,
            Action<LdapDirectoryObject> recordFoundAction,
            CancellationToken cancelToken)
        {
            if (string.IsNullOrWhiteSpace(searchBase))
            {
                throw new ArgumentException(@"Missing required value.", nameof(searchBase));
            }

            resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".PagedSearch", () =>
            {
                var domainName = GetDomainDnsNameFromDn(searchBase);

                using (var session = GetSessionFromPool(domainName))
                {
                    PagedSearchInternal(session, searchBase, scope, filter, requiredAttributes, recordFoundAction, false, cancelToken);
                }
            });
        }


        /// <summary>
        /// Goes through SetObjectAttributes, so the objectClass values container and dynamicObject
        /// take effect only when the object does not yet exist and is created. For an existing
        /// object only entryTTL and url are sent. entryTTL is 30 days in seconds: 30 × 86,400 =
        /// 2,592,000.
        /// </summary>
        public void CreateDynamicContainer(string dn)
        {
            // Create the container with the required attribute values.
            SetObjectAttributes(dn, new[]
            {
                new LdapDirectoryObjectAttribute(
                    "objectClass",
                    new[]
                    {
                        LdapDirectoryObjectAttributeTypeAwareValue.FromKindAndValue(LdapAttributeValueKind.String, "container"),
                        LdapDirectoryObjectAttributeTypeAwareValue.FromKindAndValue(LdapAttributeValueKind.String, "dynamicObject")
                    }),
                new LdapDirectoryObjectAttribute(
                    "entryTTL",
                    new[] { LdapDirectoryObjectAttributeTypeAwareValue.FromKindAndValue(LdapAttributeValueKind.Int32, Convert.ToInt32(TimeSpan.FromDays(30).TotalSeconds)) }),
                new LdapDirectoryObjectAttribute("url", new ILdapDirectoryObjectAttributeValue[0]) // SetObjectAttributesInternal requires that we send at least one attribute.
            });
        }


        /// <summary>
        /// Called by the provider with one search's statistics. It judges the search, raises
        /// LdapSearchWithStatsExecuted, then logs according to the event args.
        /// </summary>
        private void DumpStatsAction(Dictionary<string, LdapSearchStatsProperty> stats)
        {
            // All four statistics must be present. If any is missing, the && chain stops before
            // the judgment runs and isExpensive stays false, so no warning is logged.
            var isExpensive = (stats.TryGetValue("Entries Visited", out var entriesVisited) &&
                               stats.TryGetValue("Entries Returned", out var entriesReturned) &&
                               stats.TryGetValue("Total call time (in ms)", out var totalServerCallTime) &&
                               stats.TryGetValue("Correlation ID", out var correlationId) &&
                               DetermineIfStatsAreInEfficientOrExpensive(entriesVisited, entriesReturned, totalServerCallTime, correlationId));

            var evt = new AdSearchStatsEventArgs(stats, isExpensive);

            // Handlers run before logging. DoNotLogStats and IsExpensiveOrInefficient are read
            // afterwards, so their values at that moment decide what gets logged.
            LdapSearchWithStatsExecuted?.Invoke(this, evt);

            var sb = new StringBuilder();

            if (!evt.DoNotLogStats)
            {
                sb.AppendLine("LDAP QUERY STATISTICS:");

                foreach (var oneStat in stats)
                {
                    sb.AppendLine($"\t\t{oneStat.Key}: {oneStat.Value}");
                }
            }

            // The current stack trace is added so the code that issued an expensive or inefficient
            // query can be located.
            if (evt.IsExpensiveOrInefficient)
            {
                sb.AppendLine("LDAP QUERY ORIGIN:");
                sb.AppendLine(Environment.StackTrace);
            }

            // Nothing is logged when stats are suppressed and the search was not flagged. A
            // flagged search is logged even when suppressed, in which case only the origin section
            // appears.
            if (!evt.DoNotLogStats || evt.IsExpensiveOrInefficient)
                loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.LDAPSearchMetrics, $"{Environment.NewLine}{sb}");
        }


        /// <summary>
        /// Shared paged search for the public enumeration methods. It wraps the caller's callback
        /// so conflict entries are collected rather than delivered, and FREE-/TRASH- entries are
        /// delivered only when includeFreeAndTrash is set. Cleanup of the collected conflicts is
        /// started after the whole search has finished.
        /// </summary>
        private void PagedSearchInternal(
            IAdDataAccessSession session,
            string searchBase,
            global::System.DirectoryServices.SearchScope scope,
            string filter,
            IEnumerable<string> requiredAttributes,
            Action<LdapDirectoryObject> recordFoundAction,
            bool includeFreeAndTrash,
            CancellationToken cancelToken)
        {
            var cnfAdObjectsToRemove = new List<LdapDirectoryObject>();

            // Runs for every record the provider finds. Because conflict entries return early,
            // includeFreeAndTrash never lets a conflict object reach the caller.
            Action<LdapDirectoryObject> garsaviaRecordFoundAction = obj =>
            {
                var upperDn = obj.DistinguishedName.ToUpper();

                if (upperDn.Contains("\\0ACNF:"))
                {
                    cnfAdObjectsToRemove.Add(obj);
                    return;
                }

                if ((includeFreeAndTrash) || (!upperDn.StartsWith("CN=TRASH-") && !upperDn.StartsWith("CN=FREE-")))
                {
                    recordFoundAction(obj);
                }
            };

            ldapApiProvider.PagedSearch(session.SessionHandle,
                searchBase,
                scope,
                filter,
                session.SearchPageSize,
                session.SearchTimeout,
                requiredAttributes,
                CaptureSearchStats,
                DumpStatsAction,
                garsaviaRecordFoundAction,
                cancelToken);

            // Copied out before the task starts because the caller disposes the session once this
            // method returns. The task opens its own session by name.
            var domainName = session.DomainName;

            taskFactory.Run(() => DeleteConflictObjectsInternal(domainName, cancelToken, cnfAdObjectsToRemove.ToArray()));
        }

        /// <summary>
        /// HashSet.Add returns true only for a DN not yet present, so the event fires once per DN,
        /// using the set's case-insensitive comparison.
        /// </summary>
        private void ContainerDnRequiresMonitoring(string dn)
        {
            if (containerDnsRequiringMonitoring.Add(dn))
            {
                ContainerChangeMonitoringRequired?.Invoke(this, new AdObjectChangeMonitoringRequiredEventArgs(dn));
            }
        }


        /// <summary>
        /// Tries a modify first and falls back to creating the object when the directory reports it
        /// missing. objectClass is stripped for the modify and put back first for the add. Failures
        /// other than LDAP_NO_SUCH_OBJECT propagate to the caller's executor.
        /// </summary>
        private void SetObjectAttributesInternal(IntPtr sessionHandle, string dn, LdapDirectoryObjectAttribute[] attributes)
        {
            var usableAttribs = attributes.Where(x => !string.Equals(x.Name, "objectClass", StringComparison.OrdinalIgnoreCase)).ToList();

            var dnObj = DistinguishedName.CreateEscaped(dn);
            // Checked after objectClass is removed, so a call carrying only objectClass is
            // rejected, even though that call could have created an object.
            if (!usableAttribs.Any())
                throw new InvalidOperationException("Attempt to modify an object without specifying any attributes: " + dn);
 
            //Remove objectClass, the server does not allow it as a value to be passed back to it.
            try
            {
                ldapApiProvider.ModifyObject(sessionHandle, dn, usableAttribs.ToArray());

                // Since this container's data has changed, we need to remove it from the cache.
                var cacheKey = Utilities.GetAdContainerCacheKey(DistinguishedName.Create(dn).ToString());
                cache.RemoveItem(cacheKey);
                return;
            }
            catch (LdapCallException e) when (e.LdapRetCode == LdapRetCode.LDAP_NO_SUCH_OBJECT)
            {
                // Write error indicates that the object doesn't exist. Add object code begins here
            }
            // Only LDAP_NO_SUCH_OBJECT reaches here. The caller's objectClass is used, or
            // objectClass=container when none was given, placed at the front of the add request.
            var suppliedObjectClass = attributes.FirstOrDefault(x => string.Equals(x.Name, "objectClass", StringComparison.OrdinalIgnoreCase));
            usableAttribs.Insert(0, suppliedObjectClass ?? new LdapDirectoryObjectAttribute("objectClass", new[] { LdapDirectoryObjectAttributeTypeAwareValue.FromKindAndValue(LdapAttributeValueKind.String, "container") }));
            InvokeLdapAddObjectRecursive(sessionHandle, dnObj, usableAttribs.ToArray());

        }


        /// <summary>
        /// Adds the object and, if its parent is missing, first creates the missing ancestors as
        /// plain containers. Example: adding CN=A,CN=B,CN=C,DC=corp with only DC=corp present fails
        /// on A, recurses to B, fails, recurses to C, adds C, then adds B, then adds A.
        /// </summary>
        private void InvokeLdapAddObjectRecursive(IntPtr sessionHandle, DistinguishedName dnObj, LdapDirectoryObjectAttribute[] attributes)
        {
            void AddLdapObject()
            {
                var dn = dnObj.ToString();

                ldapApiProvider.AddObject(sessionHandle, dn, attributes);

                // Every object this method creates, including intermediate parents, is passed to
                // SecureApplicationDataSubContainers right after it is added.
                objectSecurer.SecureApplicationDataSubContainers(dn);
            }

            try
            {
                AddLdapObject();
            }
            catch (LdapCallException e) when (e.LdapRetCode == LdapRetCode.LDAP_NO_SUCH_OBJECT)
            {
                // Parents created along the way get only objectClass=container, never the caller's
                // attributes.
                var parentDnObj = dnObj.GetParentDn();

                InvokeLdapAddObjectRecursive(sessionHandle, parentDnObj, new[]{ new LdapDirectoryObjectAttribute("objectClass", new[] { LdapDirectoryObjectAttributeTypeAwareValue.FromKindAndValue(LdapAttributeValueKind.String, "container") })});

                // Retried once the parent chain exists. If this attempt fails, the exception
                // propagates with no further recursion.
                AddLdapObject();
            }
        }


        /// <summary>
        /// A base-scope search that asks only for objectGUID and passes no no-such-object checker.
        /// Returns true when the provider yields at least one entry. Unlike SearchByExtendedDn it
        /// does no screening, so conflict and TRASH- objects count as existing.
        /// </summary>
        private bool ObjectExistsInternal(IntPtr sessionHandle, TimeSpan searchTimeout, string dn)
        {
            var result = ldapApiProvider.Search(sessionHandle,
                dn,
                global::System.DirectoryServices.SearchScope.Base,
                "(objectClass=*)",
                searchTimeout,
                new[] { "objectGUID" },
                CaptureSearchStats,
                null,
                DumpStatsAction,
                CancellationToken.None);

            return result.FirstOrDefault() != null;
        }


        /// <summary>
        /// Goes through GetObjectByDn, which opens its own session and retries, and returns null
        /// when no entry survives the screening.
        /// </summary>
        private T ReadUrlPayloadInternal<T>(string dn) where T : class
        {
            var entry = GetObjectByDn(dn, new[] { "url" });

            return entry?.ReadUrlPayload<T>();
        }


        /// <summary>
        /// Reads the cached naming contexts, then reads the domain head object at the default
        /// naming context for the SID, password policy and functional level. The Search call opens
        /// its own session and retry scope inside the caller's.
        /// </summary>
        private DomainAttributes GetDomainAttributesInternal(string domainName)
        {
            ThrowIfDomainNameIsMachineName(domainName);

            var namingContexts = GetDomainNamingContexts(domainName);

            var entry = Search(namingContexts.DefaultNamingContext,
                global::System.DirectoryServices.SearchScope.Base,
                "(objectClass=*)",
                new[] { "objectSid", "pwdHistoryLength", "minPwdAge", "maxPwdAge", "minPwdLength", "pwdProperties", "msDS-Behavior-Version" },
                CancellationToken.None).FirstOrDefault();

            return BuildDomainAttributes(entry, namingContexts.DomainDnsName, namingContexts.DomainNetBiosName, namingContexts.DefaultNamingContext);
        }


        /// <summary>
        /// Keeps the full SID and, for a domain SID of the form S-1-5-21-..., the part after that
        /// prefix. For S-1-5-21-11-22-33, domainSidEntry is 11-22-33; any other form leaves it
        /// empty.
        /// </summary>
        private DomainAttributes BuildDomainAttributes(LdapDirectoryObject entry, string domainDnsName, string domainNetBiosName, string domainDefaultNamingContext)
        {
            var sid = entry.Attributes["objectSid"]?.Value?.AsSid();
            var sidValue = sid?.Value;

            var domainSidEntry = string.Empty;
            if (sidValue?.StartsWith("S-1-5-21-") ?? false)
            {
                domainSidEntry = sidValue.Remove(0, "S-1-5-21-".Length);
            }

            // msDS-Behavior-Version falls back to 0 when absent.
            return new DomainAttributes(
                domainDefaultNamingContext,
                sid,
                domainSidEntry,
                domainDnsName,
                domainNetBiosName,
                entry.Attributes["msDS-Behavior-Version"]?.Value?.AsInt32() ?? 0,
                BuildDefaultPasswordPolicy(entry));
        }


        /// <summary>
        /// Builds the domain-wide policy from the attributes on the domain head object. Values that
        /// are absent stay null.
        /// </summary>
        private WindowsDomainPasswordPolicySettings BuildDefaultPasswordPolicy(LdapDirectoryObject entry)
        {
            // Built from the values of the policy
            var name = "Default Domain Policy";
            var enforcePasswordHistory = entry.Attributes["pwdHistoryLength"]?.Value?.AsInt32();
            var maximumPasswordAge = GetPasswordAgeValue(entry.Attributes["minPwdAge"]?.Value?.AsInt64());
            var minimumPasswordAge = GetPasswordAgeValue(entry.Attributes["maxPwdAge"]?.Value?.AsInt64());
            var minimumPasswordLength = entry.Attributes["minPwdLength"]?.Value?.AsInt32();
            var passwordProperties = entry.Attributes["pwdProperties"]?.Value?.AsInt32();
            // Only bit 0x1 of pwdProperties is read. A missing attribute counts as 0, so
            // complexity is reported as false.
            var passwordComplexity = (passwordProperties.GetValueOrDefault() & 0x1) != 0;

            return new WindowsDomainPasswordPolicySettings(name, enforcePasswordHistory, maximumPasswordAge, minimumPasswordAge, minimumPasswordLength, passwordComplexity);
        }


        /// <summary>
        /// Reads the policy attributes from the PSO object itself. If the read returns no entry,
        /// every value is null and complexity is false, but the settings object is still built.
        /// </summary>
        private WindowsDomainPasswordPolicySettings GetFineGrainedPasswordPolicySettingsInternal(string psoDn)
        {
            var entry = GetObjectByDn(psoDn, new[] {
                "msDS-PasswordHistoryLength",
                "msDS-MinimumPasswordAge",
                "msDS-MaximumPasswordAge",
                "msDS-MinimumPasswordLength",
                "msDS-PasswordComplexityEnabled",
            });

            // The name is taken from the DN text, so it is set even when the directory read
            // returns nothing.
            var name = DistinguishedName.CreateEscaped(psoDn).Name;
            var enforcePasswordHistory = entry?.Attributes["msDS-PasswordHistoryLength"]?.Value?.AsInt32();
            var maximumPasswordAge = GetPasswordAgeValue(entry?.Attributes["msDS-MinimumPasswordAge"]?.Value?.AsInt64());
            var minimumPasswordAge = GetPasswordAgeValue(entry?.Attributes["msDS-MaximumPasswordAge"]?.Value?.AsInt64());
            var minimumPasswordLength = entry?.Attributes["msDS-MinimumPasswordLength"]?.Value?.AsInt32();
            var passwordComplexity = entry?.Attributes["msDS-PasswordComplexityEnabled"]?.Value?.AsBoolean();

            return new WindowsDomainPasswordPolicySettings(name, enforcePasswordHistory, maximumPasswordAge, minimumPasswordAge, minimumPasswordLength, passwordComplexity ?? false);
        }


        /// <summary>
        /// Converts a stored interval to whole days, or null when absent. Math.Abs makes a negative
        /// interval positive. Example: -25,920,000,000,000 becomes 25,920,000,000,000 ticks; at
        /// 864,000,000,000 ticks per day that is 30 days.
        /// </summary>
        private int? GetPasswordAgeValue(long? value)
        {
            if (value != null)
            {
                long ticks;

                try
                {
                    ticks = Math.Abs(value.Value);
                }
                catch (OverflowException)
                {
                    // Math.Abs throws only for long.MinValue, which has no positive counterpart;
                    // that value is treated as zero days.
                    ticks = 0;
                }

                var timespan = TimeSpan.FromTicks(ticks);

                // Math.Round uses banker's rounding here, so exactly half a day gives 0 and one
                // and a half days gives 2.
                return Convert.ToInt32(Math.Round(timespan.TotalDays));
            }

            return null;
        }


        /// <summary>
        /// Reads the four naming contexts from the root entry (empty base) of the domain's pooled
        /// session. The DNS and NetBIOS names are derived from the default naming context. Throws
        /// when the root entry does not come back.
        /// </summary>
        private DomainNamingContexts GetDomainNamingContextsInternal(string domainName)
        {
            ThrowIfDomainNameIsMachineName(domainName);
            
            using (var session = GetSessionFromPool(domainName))
            {
                var entry = ldapApiProvider.Search(
                    session.SessionHandle,
                    string.Empty,
                    global::System.DirectoryServices.SearchScope.Base,
                    "(objectClass=*)",
                    session.SearchTimeout,
                    new[] { "defaultNamingContext", "schemaNamingContext", "configurationNamingContext", "rootDomainNamingContext" },
                    CaptureSearchStats,
                    null,
                    DumpStatsAction,
                    CancellationToken.None).FirstOrDefault();

                if (entry != null)
                {
                    var namingContext = new DomainNamingContexts();

                    namingContext.DefaultNamingContext = entry.Attributes["defaultNamingContext"]?.Value?.AsString();
                    namingContext.SchemaNamingContext = entry.Attributes["schemaNamingContext"]?.Value?.AsString();
                    namingContext.ConfigurationNamingContext = entry.Attributes["configurationNamingContext"]?.Value?.AsString();
                    namingContext.RootDomainNamingContext = entry.Attributes["rootDomainNamingContext"]?.Value?.AsString();
                    // Example: DC=corp,DC=example,DC=com becomes DC=corp.example.com after the
                    // first Replace, then corp.example.com after the second. It stays null when
                    // defaultNamingContext is absent.
                    namingContext.DomainDnsName = namingContext.DefaultNamingContext?.Replace(",DC=", ".").Replace("DC=", string.Empty);

                    // Resolved through the domain name converter from the derived DNS name.
                    namingContext.DomainNetBiosName = domainNameConverter.GetNetBiosNameFromDomainName(namingContext.DomainDnsName);

                    return namingContext;
                }

                throw new ApplicationException("Cannot obtain the domain default naming context. $" + Environment.MachineName + " does not appear to be joined to a domain.");
            }
        }


        /// <summary>
        /// Blank input falls back to the joined domain reported by WMI. If that is also blank, it
        /// throws instead of returning an empty name.
        /// </summary>
        private string GetJoinedDomainIfNullOrEmpty(string domainName)
        {
            var cleansedDomainName = string.IsNullOrWhiteSpace(domainName) ? wmiQueryProvider.GetJoinedDomainName() : domainName;
            
            if (string.IsNullOrWhiteSpace(cleansedDomainName))
            {
                throw new ApplicationException("Cannot identify the domain this machine (" + Environment.MachineName + ") is joined to.");
            }

            return cleansedDomainName;
        }

        /// <summary>
        /// Joins the values of the components GetNamingContext returns with dots, so a DN ending in
        /// DC=corp,DC=example yields corp.example. Blank input throws ArgumentException.
        /// </summary>
        private string GetDomainDnsNameFromDn(string dn)
        {
            if (string.IsNullOrWhiteSpace(dn))
            {
                throw new ArgumentException(@"Missing required value.", nameof(dn));
            }

            return string.Join(".", DistinguishedName.CreateEscaped(dn).GetNamingContext().Select(x => x.Value));
        }


        /// <summary>
        /// Every session obtained here is disposed by its caller through using. The machine-name
        /// check runs first, so a blank name or the local computer name never reaches the session
        /// manager.
        /// </summary>
        private IAdDataAccessSession GetSessionFromPool(string domainName)
        {
            ThrowIfDomainNameIsMachineName(domainName);

            return sessionManager.AcquireSession(domainName);
        }


        /// <summary>
        /// Rejects blank names and the local computer's name, compared case-insensitively. Either
        /// would otherwise be treated as a domain.
        /// </summary>
        private void ThrowIfDomainNameIsMachineName(string domainName)
        {
            if (string.IsNullOrWhiteSpace(domainName))
            {
                throw new ArgumentException(@"Missing required value.", nameof(domainName));
            }

            if (string.Equals(domainName, Environment.MachineName, StringComparison.CurrentCultureIgnoreCase))
            {
                throw new ArgumentException($"${domainName} refers to the local machine, not a domain.", nameof(domainName));
            }
        }

        
        /// <summary>
        /// Refuses DNs with at most one component below the naming context. CN=Foo,DC=corp,DC=com
        /// is refused and logged; CN=Foo,CN=Bar,DC=corp,DC=com may be deleted.
        /// </summary>
        private void DeleteObjectInternal(IAdDataAccessSession session, string dn, bool recursive)
        {
            if (DistinguishedName.Create(dn).GetDnRelativeToNamingContext().Count <= 1)
            {
                loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.General, "Attempt to delete " + dn + " was blocked because it's an immediate child of the domain naming context.");
                throw new ArgumentOutOfRangeException(nameof(dn), dn, "This object cannot be deleted because it's an immediate child of the domain naming context.");
            }

            ldapApiProvider.DeleteObject(session.SessionHandle, dn, recursive, session.SearchPageSize, session.SearchTimeout);
        }


        /// <summary>
        /// Runs in background tasks started by searches. It does nothing unless there are conflict
        /// objects and the process counts as LocalSystem. One session serves the whole batch. Only
        /// objects inside the custom containers are touched; each gets delete rights granted to
        /// LocalSystem, then a recursive delete.
        /// </summary>
        private void DeleteConflictObjectsInternal(string domain, CancellationToken cancellationToken, params LdapDirectoryObject[] cnfObjects)
        {
            if (!cnfObjects.Any() || !IsCurrentUserLocalSystem())
            {
                // Nothing to do
                return;
            }

            using (var session = GetSessionFromPool(domain))
            {
                foreach (var cnfObject in cnfObjects)
                {
                    // Checked before each object, so a cancelled search stops the cleanup between
                    // deletions, and before the first one if it was already cancelled.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration, "Found conflict object: " + cnfObject.DistinguishedName);

                        var urlValue = cnfObject.Attributes["url"]?.Value?.AsString();
                        loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration, "Conflict object contents: " + (string.IsNullOrWhiteSpace(urlValue) ? "[EMPTY]" : urlValue));

                        // Each object gets its own retry scope. The inner catch logs a failed
                        // delete without rethrowing, so the executor does not repeat deletions.
                        resilientActionExecutor.Execute(ResilientActionOptionKeys.WAIT_AND_RETRY_IF_RETRYABLE, GetType().Name + ".DeleteConflictObjectsInternal", () =>
                        {
                            if (IsPartOfGarsaviaCustomContainers(cnfObject.DistinguishedName))
                            {
                                loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration, "Attempting to remove conflict object.");

                                // Permissions are granted first so the recursive delete can
                                // proceed. TryChangePermissionToAllowDelete never throws, so a
                                // failed grant still leads to a delete attempt.
                                TryChangePermissionToAllowDelete(cnfObject.DistinguishedName);

                                try
                                {
                                    DeleteObjectInternal(session, cnfObject.DistinguishedName, true);
                                    loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration, "Removed.");
                                }
                                catch (Exception e)
                                {
                                    loggerService.Error(LogEventCategory.LDAP, LogEventFunctionalArea.General, e, e.Message);
                                    loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.General, "Delete of conflict object " + cnfObject.DistinguishedName + " failed. This may not be a problem depending on reason in the log.");
                                }
                            }
                            else
                            {
                                loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration, "No action take for conflict object: " + cnfObject.DistinguishedName + " because it does not reside in the an Garsavia custom container.");
                            }
                        });

                    }
                    catch (Exception e)
                    {
                        // Catching per object keeps one failure from stopping the remaining
                        // objects.
                        loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration, $"There was a problem removing conflict object {cnfObject.DistinguishedName}. Details: {e}");
                    }
                }
            }
        }

        /// <summary>
        /// Builds a case-insensitive pattern anchored at the end of the DN. Example: if the
        /// container were CN=App,CN=System,DC=corp, the pattern matches the container itself, its
        /// descendants, and siblings whose names start with App, such as CN=Apps,CN=System,DC=corp.
        /// </summary>
        private bool IsPartOfGarsaviaCustomContainers(string dn)
        {
            var garsaviaContainerSuffix = AdContainerId.Garsavia().DistinguishedName;

            var regex = $@"(cn={garsaviaContainerSuffix.Name}.*,{garsaviaContainerSuffix.GetParentDnString()})$";

            return  Regex.IsMatch(dn, regex, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// A plain suffix test against the full container DN, so sibling containers whose names
        /// merely start the same way do not match, unlike the regex check above.
        /// </summary>
        private bool IsPartOfGarsaviaCustomContainerOnly(string dn)
        {
            var garsaviaContainer = AdContainerId.Garsavia().DistinguishedName.ToString();

            return dn.EndsWith(garsaviaContainer, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Handed to the provider by SearchByExtendedDn. It returns true only when the process is
        /// not LocalSystem, the DN lies in the custom container, the servers container is not
        /// found, and the custom container itself is found. Example: a service account searching
        /// under the custom container whose servers container is hidden gets true. Every other
        /// combination gives false.
        /// </summary>
        private bool TreatNoSuchObjectAsInsufficientRightsChecker(IntPtr sessionHandle, TimeSpan searchTimeout, string dn)
        {
            if (!IsCurrentUserLocalSystem())
            {
                // Standard account code paths realistically cannot be used to distinguish between a missing record ("no such object")
                // or insufficient privileges. We will use this fact to confirm only one promising scenario of NoSuchObject masking an access error
                // to prevent subsequent updates/security calls failing:

                // A) The supplied object container is part of the Garsavia App Data AD tree (or one of its descendants)
                // B) The service account does not have the CreateChild right on the Garsavia App Data subtree
                if (IsPartOfGarsaviaCustomContainerOnly(dn))
                {
                    if (!ObjectExistsInternal(sessionHandle, searchTimeout, AdContainerId.GarsaviaServers().DistinguishedName.ToString()))
                    {
                        if (!ObjectExistsInternal(sessionHandle, searchTimeout, AdContainerId.Garsavia().DistinguishedName.ToString()))
                        {
                            // The container records do not even exist at this point, so really nothing to do and earlier logic issue happened
                            //  or they have been deleted from under us recently. We will assume the Garsavia App Data container was deleted
                            //  and tell Ldap to carry on normally
                            return false;
                        }

                        // The permission set is missing the critical Garsavia Servers permission set, which *prevented* the object from
                        //  being found, and unintentionally causes failure to modify the permission from here:
                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Grants LocalSystem Delete, DeleteChild and DeleteTree on the object with inheritance to
        /// all descendants. Any failure is logged at debug level and swallowed.
        /// </summary>
        private void TryChangePermissionToAllowDelete(string ldapPath)
        {
            try
            {
                adObjectSecurity.AddAccessRule(
                    ldapPath,
                    WellKnownSidType.LocalSystemSid,
                    null,
                    ActiveDirectoryRights.Delete | ActiveDirectoryRights.DeleteChild | ActiveDirectoryRights.DeleteTree,
                    AccessControlType.Allow,
                    ActiveDirectorySecurityInheritance.All);

                loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.General, "Permissions updated to allow delete of conflict object");
            }
            catch (Exception e)
            {
                loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.General, $"There is a problem changing AD permissions to allow delete of conflict object. The object may no longer exist, see exception message for more information: {e}");
            }
        }

        /// <summary>
        /// Routes through the replaceable delegate so both gating checks share one decision.
        /// </summary>
        private bool IsCurrentUserLocalSystem()
        {
            return IsCurrentUserLocalSystemFunc.Invoke();
        }

        /// <summary>
        /// Default for IsCurrentUserLocalSystemFunc.
        /// </summary>
        private static bool IsCurrentUserLocalSystemDefaultFunc()
        {
            return Utilities.IsCurrentUserLocalSystem();
        }

        /// <summary>
        /// Flags a search on three independent thresholds, logging a warning and a console line for
        /// each one that trips. The thresholds are yield below 10% once 1,000 or more entries are
        /// visited, 10,000 or more visited entries, and 30,000 ms or more of server time.
        /// </summary>
        private bool DetermineIfStatsAreInEfficientOrExpensive(LdapSearchStatsProperty entriesVisited, LdapSearchStatsProperty entriesReturned,
            LdapSearchStatsProperty serverCallDurationMs, LdapSearchStatsProperty correlationId)
        {
            var anomalyFound = false;

            if (entriesVisited.NumericValue >= 1000)
            {
                // Computed only when 1,000 or more entries were visited, so the divisor is never
                // zero. Example: 2,000 visited and 150 returned gives 7.5%, below 10, so the
                // search is flagged as inefficient.
                var percentageUtilization = (entriesReturned.NumericValue * 100.0d) / (entriesVisited.NumericValue);

                if (percentageUtilization < 10)
                {
                    anomalyFound = true;
                    loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.LDAPSearchMetrics, $"INEFFICIENT QUERY: Visited {entriesVisited} entries, but only returned {entriesReturned} - see accompanying data below, Correlation ID={correlationId}");
                    Console.WriteLine($@"INEFFICIENT QUERY: Visited {entriesVisited} entries, but only returned {entriesReturned} - see accompanying data in the debug log, Correlation ID={correlationId}");
                }
            }

            // Checked separately, so a search visiting 10,000 or more entries with low yield logs
            // both the inefficient and the expensive warning.
            if (entriesVisited.NumericValue >= 10000)
            {
                anomalyFound = true;
                loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.LDAPSearchMetrics, $"EXPENSIVE QUERY: Visited {entriesVisited} entries - see accompanying data below, Correlation ID={correlationId}");
                Console.WriteLine($@"EXPENSIVE QUERY: Visited {entriesVisited} entries - see accompanying data in the debug log, Correlation ID={correlationId}");
            }

            // 30,000 ms is 30 seconds of server call time, as reported in the "Total call time (in
            // ms)" statistic.
            if (serverCallDurationMs.NumericValue >= 30000)
            {
                anomalyFound = true;
                loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.LDAPSearchMetrics, $"LONG RUNNING QUERY: Took {serverCallDurationMs} ms of server time - see accompanying data below, Correlation ID={correlationId}");
                Console.WriteLine($@"LONG RUNNING QUERY: Took {serverCallDurationMs} ms of server time - see accompanying data in the debug log, Correlation ID={correlationId}");
            }

            return anomalyFound;
        }
    }
}
