/*
 * Declares the directory access layer. It covers an LDAP ping with per-call timeouts, domain-level
 * lookups, and existence checks and fetches by DN, SID, Guid or native GUID string. It also covers
 * attribute writes, delete and move, child, subtree and paged searches, and typed URL payload
 * reads and writes. Default timeouts, page size and a stats flag are settable properties. Two
 * events report search statistics and requests to monitor a container for changes.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using ValdaTec.Models.Ldap;
using ValdaTec.Concrete.ActiveDirectory;
using System.Security.Principal;
using System.Threading;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.Events;

namespace ValdaTec.Abstract.ActiveDirectory
{
    public interface IAdDataAccessProvider
    {
        event EventHandler<AdSearchStatsEventArgs> LdapSearchWithStatsExecuted;
        event EventHandler<AdObjectChangeMonitoringRequiredEventArgs> ContainerChangeMonitoringRequired;

        TimeSpan DefaultConnectTimeout { get; set; }
        TimeSpan DefaultSearchTimeout { get; set; }
        uint DefaultSearchPageSize { get; set; }
        bool CaptureSearchStats { get; set; }


        /// <summary>
        /// This is the only member that takes connect and search timeouts per call. The other
        /// members rely on what the implementation does with the settable defaults above.
        /// </summary>
        bool PerformLdapPing(string domainName, TimeSpan connectTimeout, TimeSpan searchTimeout);

        /// <summary>
        /// domainName defaults to null, so callers may omit it. GetDomainAttributes and
        /// IDomainControllerFinder.FindFirstDomainController use the same optional-domain pattern.
        /// </summary>
        DomainNamingContexts GetDomainNamingContexts(string domainName = null);

        DomainAttributes GetDomainAttributes(string domainName = null);

        WindowsDomainPasswordPolicySettings GetFineGrainedPasswordPolicySettings(string psoDn);


        /// <summary>
        /// Four overloads cover the identifiers the Get methods below accept. The DN form takes no
        /// domain name; the SID, Guid and native GUID string forms each take one first.
        /// </summary>
        bool ObjectExists(string dn);
        bool ObjectExists(string domainName, SecurityIdentifier sid);
        bool ObjectExists(string domainName, Guid guid);
        bool ObjectExists(string domainName, string nativeGuid);

        void SoftDeleteObject(string dn);
        void DeleteObject(string dn, bool recursive);

        /// <summary>
        /// Returns a string. Since C# strings are immutable and passed by value, the caller's dn
        /// variable still holds the old DN after the call.
        /// </summary>
        string MoveOrRename(string dn, string newRdn, string newParentDn);


        LdapDirectoryObject GetObjectByNativeGuid(string domainName, string nativeGuid, IEnumerable<string> requiredAttributes);
        LdapDirectoryObject GetObjectByGuid(string domainName, Guid objectGuid, IEnumerable<string> requiredAttributes);

        LdapDirectoryObject GetObjectBySid(string domainName, SecurityIdentifier sid, IEnumerable<string> requiredAttributes);
        LdapDirectoryObject GetObjectByDn(string dn, IEnumerable<string> requiredAttributes);

        /// <summary>
        /// ttl is a nullable TimeSpan that defaults to null. Like WriteUrlPayload below, this
        /// method takes a DN and a reference-type T.
        /// </summary>
        T ReadUrlPayload<T>(string dn, TimeSpan? ttl = null) where T : class;


        /// <summary>
        /// Because the parameter is params, callers may list attributes inline or pass none, which
        /// gives an empty array.
        /// </summary>
        void SetObjectAttributes(string dn, params LdapDirectoryObjectAttribute[] attributes);

        void WriteUrlPayload<T>(string dn, T data) where T : class;


        IReadOnlyList<LdapDirectoryObject> GetChildObjects(string dn, IEnumerable<string> requiredAttributes);
        IReadOnlyList<LdapDirectoryObject> GetChildObjects(string dn, string filter, IEnumerable<string> requiredAttributes);
        /// <summary>
        /// Only this overload takes a SearchScope and a CancellationToken. The two shorter
        /// overloads offer neither through their signatures.
        /// </summary>
        IReadOnlyList<LdapDirectoryObject> GetChildObjects(string dn, SearchScope scope, string filter, IEnumerable<string> requiredAttributes, CancellationToken cancelToken);

        /// <summary>
        /// Returns nothing and hands each found object to recordFoundAction, so the caller decides
        /// whether to keep results. includeFreeAndTrash is a per-call flag that no other search
        /// member has.
        /// </summary>
        void EnumerateAllChildObjects(string dn, SearchScope scope, string filter, IEnumerable<string> requiredAttributes, CancellationToken cancelToken, bool includeFreeAndTrash, Action<LdapDirectoryObject> recordFoundAction);


        IReadOnlyList<T> ReadChildUrlPayloads<T>(string dn, int limit = 0) where T : class;
        IReadOnlyList<T> ReadChildUrlPayloads<T>(string dn, string filter, int limit = 0) where T : class;


        /// <summary>
        /// Search returns a complete list, while PagedSearch passes each result to a callback.
        /// SearchByExtendedDn also takes a domain name ahead of the search base.
        /// </summary>
        IReadOnlyList<LdapDirectoryObject> SearchByExtendedDn(string domainName, string searchBase, SearchScope scope, string filter, IEnumerable<string> requiredAttributes, CancellationToken cancelToken);
        IReadOnlyList<LdapDirectoryObject> Search(string searchBase, SearchScope scope, string filter, IEnumerable<string> requiredAttributes, CancellationToken cancelToken);
        void PagedSearch(string searchBase, SearchScope scope, string filter, IEnumerable<string> requiredAttributes, Action<LdapDirectoryObject> recordFoundAction, CancellationToken cancelToken);


        /// <summary>
        /// The attribute has no error flag, so calls still compile but raise an Obsolete warning.
        /// The warning text points to IAdTemporaryStorageProvider, which is declared in this
        /// namespace.
        /// </summary>
        [Obsolete("DEPRECATED. Do not use for new code. It exists for backward compatability with old versions of E4AD. Use the IAdTemporaryStorageProvider for temporary object storage.")]
        void CreateDynamicContainer(string dn);
    }
}
