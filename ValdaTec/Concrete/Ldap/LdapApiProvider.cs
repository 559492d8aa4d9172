/*
 * Wraps the native Wldap32 LDAP client API in managed methods that open a session handle, read and
 * set its options, bind, add, modify, rename and delete entries, and run paged or non-paged
 * searches. Native calls go through ConvertReturnCodeToEnum, which turns exceptions thrown by the
 * call into LdapLibraryCorruptionException and raw codes into LdapRetCode. Callers then test the
 * code and throw an LdapCallException built by CreateLdapCallException, which carries both the
 * LDAP and the Win32 error text. The session pointer from InitSession is passed into every other
 * public method. Search results are copied from native buffers into LdapDirectoryObject values,
 * and the native memory is freed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using ValdaTec.Abstract;
using ValdaTec.Abstract.Ldap;
using ValdaTec.Exceptions.Ldap;
using ValdaTec.Models;
using ValdaTec.Models.Ldap;
using ValdaTec.PInvoke;
using ValdaTec.PInvoke.NetApi32;
using ValdaTec.PInvoke.Wldap32;

namespace ValdaTec.Concrete.Ldap
{
    /// <summary>
    /// Provides functionality to invoke the Ldap API and handle the interop between .NET and native Win32.
    /// </summary>
    public class LdapApiProvider : ILdapApiProvider
    {
        /// <summary>
        /// The default mode for referral handling is disabled
        /// </summary>
        public LdapReferralHandlingMode ReferralHandling { get; set; } = LdapReferralHandlingMode.Disabled;

        /// <summary>
        /// Counts EnableReferralLogging calls minus DisableReferralLogging calls across all
        /// instances. HandleReferral is static and cannot reach an instance logger, so it logs
        /// through StaticLogger. StaticLogger is assigned when this count goes from 0 to 1 and
        /// cleared when it returns to exactly 0.
        /// </summary>
        private static int StaticLoggerRefCount = 0;
        /// <summary>
        /// Holds the logger of the instance whose EnableReferralLogging call raised the count to 1.
        /// Later instances that enable logging do not replace it, so their referrals are logged
        /// through the first instance's logger.
        /// </summary>
        private static ILoggerService StaticLogger;

        /// <summary>
        /// Used for debug and trace lines around session and search calls, and for critical entries
        /// when a native call throws.
        /// </summary>
        private readonly ILoggerService logger;
        /// <summary>
        /// Decodes the raw value bytes of the statistics server control in
        /// ParseSearchStatsFromLdap. It is only consulted when a search asks for statistics.
        /// </summary>
        private readonly ILdapSearchStatsAsn1Parser statsParser;

        /// <summary>
        /// Constructs an instance of the LDAP API provider with the specified logger service.
        /// </summary>
        /// <param name="logger">The logger service to use for this instance of the API provider.</param>
        /// <param name="statsParser">The statistics parser that parses encoded search statistics.</param>
        public LdapApiProvider(ILoggerService logger, ILdapSearchStatsAsn1Parser statsParser)
        {
            // Neither argument is checked for null. A null logger fails at the first InitSession
            // or search trace, and a null parser fails only when statistics are parsed.
            this.logger = logger;
            this.statsParser = statsParser;
        }

        /// <summary>
        /// Checks an attribute name for ranged retrieval syntax and parses the attribute name, start and end ranges of the attribute, and whether all values were included.
        /// </summary>
        /// <remarks>
        /// Servers return multi-valued attributes with many values in ranges, e.g. 'member;range=0-1499' followed by 'member;range=1500-*'.
        /// 
        /// For 'member;range=0-1499' the result is ("member", 0, 1499, false). When the end index is '*', the range is the final one and
        /// the end index is derived from the number of values returned: ("member", 1500, 1500 + valueCount - 1, true).
        /// 
        /// Returns null when the name holds no range, and throws when the range cannot be parsed.
        /// </remarks>
        public static Tuple<string, int, int, bool> IfRangedAttributeParseName(string attribName, int valueCount)
        {
            // A null name makes the ?. yield null and ?? turn it into false, so the method returns
            // null. string.Contains is ordinal and case-sensitive, so a name such as
            // 'member;Range=0-10' is treated as not ranged.
            if (attribName?.Contains(";range=") ?? false)
            {
                // IndexOf is ordinal to agree with the Contains check above, so both locate the
                // same first occurrence of the marker.
                int rangeIdx = attribName.IndexOf(";range=", StringComparison.Ordinal);
                // The segments are the base name, then the text after ';range=' split on '-' with
                // empty pieces removed, each trimmed. For 'member;range=1500-*' this gives
                // ["member", "1500", "*"]. For 'member;range=0-' only two segments remain, so the
                // name falls through to the throw.
                string[] segs = new[] { attribName.Substring(0, rangeIdx) }.Concat(attribName.Substring(rangeIdx + ";range=".Length).Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries)).Select(x => x.Trim()).ToArray();
                // Exactly three segments are accepted. 'member;range=0-5-9' yields four segments
                // and throws.
                if (segs.Length == 3)
                {
                    string baseName = segs[0];

                    int rangeBegin;
                    if (int.TryParse(segs[1], out rangeBegin))
                    {
                        int rangeEnd;

                        if (segs[2] == "*")
                        {
                            // For a final range, the end is derived from the number of values
                            // actually read. Begin 1500 with 200 values gives 1500 + 200 - 1 =
                            // 1699. With zero values the end comes out as begin - 1.
                            rangeEnd = rangeBegin + valueCount - 1;
                            return new Tuple<string, int, int, bool>(baseName, rangeBegin, rangeEnd, true);
                        }

                        if (int.TryParse(segs[2], out rangeEnd))
                        {
                            return new Tuple<string, int, int, bool>(baseName, rangeBegin, rangeEnd, false);
                        }
                    }
                }

                // Reached when the segment count is not three or a bound fails to parse. This is a
                // plain Exception, not an LdapCallException, so the LdapCallException filter in
                // DeleteObject does not catch it.
                throw new Exception("Invalid ranged retrieval attribute name: '" + attribName + "'");
            }
            else return null;
        }

        /// <summary>
        /// Initializes a session context to be used for future API calls.
        /// </summary>
        /// <param name="host">A server name. Example: 'contoso.com'</param>
        /// <returns>The pointer to the memory allocated for the session.</returns>
        public IntPtr InitSession(string host)
        {
            // Passes 389 as the port and continues down the chain to the hosts-and-port overload,
            // where the native call happens.
            return InitSession(host, 389);
        }

        /// <summary>
        /// Initializes a session context to be used for future API calls.
        /// </summary>
        /// <param name="host">A server name. Example: 'contoso.com'</param>
        /// <param name="port">The port to target for LDAP operations. Example: 389</param>
        /// <returns>The pointer to the memory allocated for the session.</returns>
        public IntPtr InitSession(string host, uint port)
        {
            // Wraps the single host in a one-element array so that all four overloads end in the
            // same method.
            return InitSession(new[] { host }, port);
        }

        /// <summary>
        /// Initializes a session context to be used for future API calls.
        /// </summary>
        /// <param name="hosts">A list of servers in order of preference. Example: { 'server1', 'server2' } or { '192.168.3.4', '192.168.3.5' }</param>
        /// <returns>The pointer to the memory allocated for the session.</returns>
        public IntPtr InitSession(IEnumerable<string> hosts)
        {
            return InitSession(hosts, 389);
        }

        /// <summary>
        /// Initializes a session context to be used for future API calls.
        /// </summary>
        /// <param name="hosts">A list of servers in order of preference. Example: { 'server1', 'server2' } or { '192.168.3.4', '192.168.3.5' }</param>
        /// <param name="port">The port to target for LDAP operations. Example: 389</param>
        /// <returns>The pointer to the memory allocated for the session.</returns>
        public IntPtr InitSession(IEnumerable<string> hosts, uint port)
        {
            // ldap_initW takes one string of space-separated host names, so the list is joined
            // with single spaces. An empty list produces an empty string, which is passed through
            // unchanged.
            string hostsStr = string.Join(" ", hosts);
            logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.General, $"{nameof(Wldap32Externals.ldap_initW)} using {hostsStr} on port {port}");
            IntPtr session = IntPtr.Zero;
            // The lambda assigns the captured session variable so the handle can be read after
            // ConvertReturnCodeToEnum returns. LdapGetLastError is consulted only when the handle
            // is zero; otherwise success is reported directly.
            Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_initW), () =>
            {
                session = Wldap32Externals.ldap_initW(hostsStr, port);
                if (session == IntPtr.Zero) return Wldap32Externals.LdapGetLastError();
                return (uint)Wldap32Types.LdapRetCode.LDAP_SUCCESS;
            });
            // Success is decided by the handle, not the code. Any non-zero handle is returned, and
            // a zero handle always throws with whatever code LdapGetLastError produced.
            if (session != IntPtr.Zero) return session;
            throw CreateLdapCallException(nameof(Wldap32Externals.ldap_initW), returnCode);
        }

        /// <summary>
        /// Gets a flag indicating whether the connection automatically attempts to reconnect when the connection is lost (v2 or above).
        /// </summary>
        /// <param name="session">A pointer to the memory allocated for a session.</param>
        public bool GetAutoReconnect(IntPtr session)
        {
            // Goes through MapLdapOption and the numeric getter. Only a stored value of exactly 1
            // reads as true.
            return GetBooleanOption(session, LdapSessionOption.AutoReconnect);
        }

        /// <summary>
        /// Sets a flag indicating whether the connection automatically attempts to reconnect when the connection is lost (v2 or above).
        /// </summary>
        /// <param name="session">A pointer to the memory allocated for a session.</param>
        public void SetAutoReconnect(IntPtr session, bool enabled)
        {
            SetBooleanOption(session, LdapSessionOption.AutoReconnect, enabled);
        }

        /// <summary>
        /// Gets a flag indicating whether encryption is enabled for the session.
        /// </summary>
        /// <param name="session">A pointer to the memory allocated for a session.</param>
        public bool GetUseEncryption(IntPtr session)
        {
            return GetBooleanOption(session, LdapSessionOption.UseEncryption);
        }

        /// <summary>
        /// Sets a flag indicating whether encryption is enabled for the session.
        /// </summary>
        /// <param name="session">A pointer to the memory allocated for a session.</param>
        public void SetUseEncryption(IntPtr session, bool enabled)
        {
            SetBooleanOption(session, LdapSessionOption.UseEncryption, enabled);
        }

        /// <summary>
        /// Sets the protocol version used for all LDAP operations.
        /// </summary>
        /// <param name="session">A pointer to the memory allocated for a session.</param>
        public void SetLdapProtocolVersion(IntPtr session, LdapProtocolVersion version)
        {
            // MapProtocolVersion throws ArgumentOutOfRangeException for any enum value other than
            // the three numbered versions. A value read back as LdapVersionNext therefore cannot
            // be written again through this method.
            SetNumericOption(session, Wldap32Types.LDAP_OPT_PROTOCOL_VERSION, MapProtocolVersion(version));
        }

        /// <summary>
        /// Returns the protocol version that the session will use.
        /// </summary>
        /// <param name="session">A pointer to the memory allocated for a session.</param>
        public LdapProtocolVersion GetLdapProtocolVersion(IntPtr session)
        {
            // A number outside the three known constants maps to LdapVersionNext instead of
            // throwing, so reading a newer version does not fail.
            uint value = GetNumericOption(session, Wldap32Types.LDAP_OPT_PROTOCOL_VERSION);
            return MapProtocolVersion(value);
        }

        /// <summary>
        /// Sets flags to use for the PInvoke call DsGetDcName which is used for endpoint discovery via the Windows API wrapper.
        /// </summary>
        /// <param name="session">A pointer to the memory allocated for a session.</param>
        /// <param name="flags">A set of bit flags that specify requested attributes for the target DC or domain.</param>
        public void SetDsGetDcNameFlags(IntPtr session, DSGETDCNAME_FLAGS flags)
        {
            // The option number is a bare literal. The flags are cast to uint and sent through the
            // same by-reference numeric setter as the other numeric options.
            SetNumericOption(session, 61u, (uint)flags);
        }

        /// <summary>
        /// Gets the DsGetDcName settings that the session will use for endpoint discovery.
        /// </summary>
        /// <param name="session">A pointer to the memory allocated for a session.</param>
        public DSGETDCNAME_FLAGS GetDsGetDcNameFlags(IntPtr session)
        {
            // Reads the same literal option number and casts the returned number straight back to
            // the flags type, so any bits the enum does not name are kept.
            return (DSGETDCNAME_FLAGS)GetNumericOption(session, 61u);
        }

        /// <summary>
        /// Gets the host of the connected DC.
        /// </summary>
        /// <param name="session">A pointer to the memory allocated for a session.</param>
        public string GetConnectedDcHost(IntPtr session)
        {
            // For this option the pointer returned by the getter is read as a UTF-16 string. A
            // zero pointer makes PtrToStringUni return null.
            IntPtr hostNamePtr = GetSessionOption(session, Wldap32Types.LDAP_OPT_HOST_NAME);
            return Marshal.PtrToStringUni(hostNamePtr);
        }

        /// <summary>
        /// Connects to the DC set in the session.
        /// </summary>
        public void Connect(IntPtr session, TimeSpan connectTimeout)
        {
            // Only whole seconds are sent, and the microsecond field keeps its default.
            // Convert.ToInt32 rounds half to even, so 2.5 s becomes 2 and 3.5 s becomes 4, and a
            // span longer than int.MaxValue seconds throws OverflowException.
            Wldap32Types.LDAP_TIMEVAL timeout = new Wldap32Types.LDAP_TIMEVAL { tv_sec = Convert.ToInt32(connectTimeout.TotalSeconds) };
            Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_connect), () => Wldap32Externals.ldap_connect(session, ref timeout));
            if (Wldap32Types.IsSuccess(returnCode)) return;
            throw CreateLdapCallException(nameof(Wldap32Externals.ldap_connect), returnCode);
        }

        /// <summary>
        /// With a null name, null credentials and the negotiate method, the bind uses the identity
        /// the process runs under. That identity is looked up only for the failure message.
        /// </summary>
        public void BindNegotiate(IntPtr session)
        {
            Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_bind_sW), () => Wldap32Externals.ldap_bind_sW(session, null, null, Wldap32Types.ULONG_LDAP_AUTH_NEGOTIATE));
            if (Wldap32Types.IsSuccess(returnCode)) return;
            throw CreateLdapCallException("Unable to perform LDAP_AUTH_NEGOTIATE bind as " + Utilities.GetCurrentProcessUsername(logger), nameof(Wldap32Externals.ldap_bind_sW), returnCode);
        }

        /// <summary>
        /// Sends the identity and password as given. The failure message includes the identity but
        /// not the password.
        /// </summary>
        public void BindSimple(IntPtr session, string identity, string password)
        {
            Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_bind_sW), () => Wldap32Externals.ldap_bind_sW(session, identity, password, Wldap32Types.ULONG_LDAP_AUTH_SIMPLE));
            if (Wldap32Types.IsSuccess(returnCode)) return;
            throw CreateLdapCallException("Unable to perform LDAP_AUTH_SIMPLE bind using identity: " + identity, nameof(Wldap32Externals.ldap_bind_sW), returnCode);
        }

        /// <summary>
        /// ldap_unbind_s releases the session itself, so the handle must not be reused after this
        /// call, even when it throws.
        /// </summary>
        public void Unbind(IntPtr session)
        {
            Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_unbind_s), () => Wldap32Externals.ldap_unbind_s(session));
            if (Wldap32Types.IsSuccess(returnCode)) return;
            throw CreateLdapCallException(nameof(Wldap32Externals.ldap_unbind_s), returnCode);
        }

        /// <summary>
        /// Marshals with the add operation, which drops attributes that have no values. The using
        /// block disposes the unmanaged array whether the native call succeeds or throws.
        /// </summary>
        public void AddObject(IntPtr session, string dn, IEnumerable<LdapDirectoryObjectAttribute> attributes)
        {
            using (UnmanagedItemArray<UnmanagedLdapAttribute> unmanagedAttributes = MarshalAttributeCollectionToUnmanaged(attributes, Wldap32Types.LDAP_MOD_ADD))
            {
                Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_add_ext_sW), () => Wldap32Externals.ldap_add_ext_sW(session, dn, unmanagedAttributes.ItemPointer, IntPtr.Zero, IntPtr.Zero));
                if (Wldap32Types.IsSuccess(returnCode)) return;
                throw CreateLdapCallException("Unable to create object: " + dn, nameof(Wldap32Externals.ldap_add_ext_sW), returnCode);
            }
        }

        /// <summary>
        /// Marshals every attribute with the replace operation, including those with no values.
        /// Under LDAP replace semantics, an empty value list removes the attribute from the entry.
        /// </summary>
        public void ModifyObject(IntPtr session, string dn, IEnumerable<LdapDirectoryObjectAttribute> attributes)
        {
            using (UnmanagedItemArray<UnmanagedLdapAttribute> unmanagedAttributes = MarshalAttributeCollectionToUnmanaged(attributes, Wldap32Types.LDAP_MOD_REPLACE))
            {
                Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_modify_ext_sW), () => Wldap32Externals.ldap_modify_ext_sW(session, dn, unmanagedAttributes.ItemPointer, IntPtr.Zero, IntPtr.Zero));
                if (Wldap32Types.IsSuccess(returnCode)) return;
                throw CreateLdapCallException("Unable to modify object: " + dn, nameof(Wldap32Externals.ldap_modify_ext_sW), returnCode);
            }
        }

        /// <summary>
        /// A non-recursive delete goes straight to DeleteLeafObject. searchPageSize and
        /// searchTimeout only matter on the slow fallback path, which lists children with paged
        /// searches.
        /// </summary>
        public void DeleteObject(IntPtr session, string dn, bool recursive, uint searchPageSize, TimeSpan searchTimeout)
        {
            if (recursive)
            {
                try
                {
                    DeleteObjectTree(session, dn);
                }
                catch (LdapCallException ex)
                {
                    // Only insufficient rights triggers the fallback. Other LDAP codes are
                    // rethrown with throw; so their stack is kept, and exceptions that are not
                    // LdapCallException pass through untouched.
                    if (ex.LdapRetCode == Wldap32Types.LdapRetCode.LDAP_INSUFFICIENT_RIGHTS)
                    {
                        // The recursive delete was refused for insufficient rights, so delete the tree members
                        // of the object one by one instead.
                        DeleteObjectTreeUnrestrictedButSlow(session, dn, searchPageSize, searchTimeout);
                    }
                    else throw;
                }
            }
            else DeleteLeafObject(session, dn);
        }

        /// <summary>
        /// The fifth argument, 1, is the delete-old-RDN flag of ldap_rename_ext_sW. The returned DN
        /// is built locally by joining the two parts with a comma, without asking the server:
        /// 'CN=b' and 'OU=x,DC=y' give 'CN=b,OU=x,DC=y'.
        /// </summary>
        public string MoveOrRename(IntPtr session, string currentDn, string newRdn, string newParentDn)
        {
            Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_rename_ext_sW), () => Wldap32Externals.ldap_rename_ext_sW(session, currentDn, newRdn, newParentDn, 1, IntPtr.Zero, IntPtr.Zero));
            if (Wldap32Types.IsSuccess(returnCode)) return newRdn + "," + newParentDn;
            throw CreateLdapCallException("Failed to rename " + currentDn + " --> " + newRdn + "," + newParentDn, nameof(Wldap32Externals.ldap_rename_ext_sW), returnCode);
        }

        /// <summary>
        /// Runs a one-level paged search under schemaDn for attributeSchema entries and asks for
        /// six attributes. No statistics are requested, so the stats callback is null. Each record
        /// is filtered and collected inside the callback, and the list is wrapped once the search
        /// finishes.
        /// </summary>
        public LdapDirectorySchemaEntryCollection ReadSchemaPartition(IntPtr session, string schemaDn, uint pageSize, TimeSpan searchTimeout, CancellationToken cancelToken)
        {
            List<LdapDirectorySchemaEntry> schemaEntries = new List<LdapDirectorySchemaEntry>();

            PagedSearch(session, schemaDn, SearchScope.OneLevel, "(objectClass=attributeSchema)", pageSize, searchTimeout, new[] { "cn", "lDAPDisplayName", "oMSyntax", "attributeSyntax", "rangeLower", "rangeUpper" }, false, null, record =>
            {
                // Each read uses ?. so that a missing attribute or value leaves the local null
                // instead of throwing.
                var cn = record.Attributes["cn"]?.Value?.AsString();
                var attributeSyntax = record.Attributes["attributeSyntax"]?.Value?.AsString();
                var lDAPDisplayName = record.Attributes["lDAPDisplayName"]?.Value?.AsString();
                var oMSyntax = record.Attributes["oMSyntax"]?.Value?.AsInt64();
                var rangeLowerIndex = record.Attributes["rangeLower"]?.Value?.AsInt32();
                var rangeUpperIndex = record.Attributes["rangeUpper"]?.Value?.AsInt32();

                // Entries that lack cn, lDAPDisplayName, attributeSyntax or oMSyntax are dropped
                // without notice. rangeLower and rangeUpper may stay null and are passed on as
                // null.
                if (!string.IsNullOrWhiteSpace(cn) && !string.IsNullOrWhiteSpace(lDAPDisplayName) && !string.IsNullOrWhiteSpace(attributeSyntax) && oMSyntax != null)
                {
                    LdapDirectorySchemaEntry e = new LdapDirectorySchemaEntry(cn, lDAPDisplayName, oMSyntax.Value, attributeSyntax, rangeLowerIndex, rangeUpperIndex);
                    schemaEntries.Add(e);
                }

            }, cancelToken);

            return new LdapDirectorySchemaEntryCollection(schemaEntries);
        }

        /// <summary>
        /// Runs one non-paged search. For a base search whose single result has ranged attributes,
        /// it keeps asking for the next range of each unfinished attribute until all are final. The
        /// pieces are then merged into one object. Other searches return the first result list
        /// unchanged.
        /// </summary>
        public IReadOnlyList<LdapDirectoryObject> Search(IntPtr session, string searchBase, SearchScope scope, string filter, TimeSpan searchTimeout, IEnumerable<string> requiredAttributes, bool wantStats, Func<bool> treatNoSuchObjectAsInsufficientRightsFunc, Action<Dictionary<string, LdapSearchStatsProperty>> statsReturnedAction, CancellationToken cancelToken)
        {
            // Removes any protocol prefix so the native call receives a bare DN.
            string cleanSearchBase = LdapStringUtils.EnsureDnDoesNotHaveProtocol(searchBase);
            // Copies the caller's attribute names into a new list so that cn and objectCategory
            // can be appended without changing the caller's sequence.
            List<string> cleanRequiredAttributes = requiredAttributes.ToList();

            if (scope == SearchScope.Base)
            {
                // Ensure we are requesting the cn and objectCategory attributes.
                if (!cleanRequiredAttributes.Contains("cn", StringComparer.OrdinalIgnoreCase)) cleanRequiredAttributes.Add("cn");
                if (!cleanRequiredAttributes.Contains("objectCategory", StringComparer.OrdinalIgnoreCase)) cleanRequiredAttributes.Add("objectCategory");
            }

            // Calls the local function declared at the end of this method, which captures session,
            // scope, filter and the other arguments. true marks this as the first search so it is
            // logged as a new search.
            IReadOnlyList<LdapDirectoryObject> results = PerformNonPagedSearch(cleanRequiredAttributes, true);
            // Set only when a base search returned exactly one object and at least one of its
            // attributes has a RangeBegin, which means the server split that attribute's values
            // into ranges.
            bool rangesWantedButNoneReturned = scope == SearchScope.Base && results.Count == 1 && results[0].Attributes.Any(x => x.RangeBegin.HasValue);

            if (!rangesWantedButNoneReturned)
            {
                return results;
            }
            else
            {
                // The first object and each follow-up object are gathered here and merged after
                // the loop.
                List<LdapDirectoryObject> resultCollector = new List<LdapDirectoryObject>();
                LdapDirectoryObject primaryRecord = results[0];

                // Cancellation ends the loop early. Whatever ranges have already been collected
                // are still merged and returned as one object.
                while (!cancelToken.IsCancellationRequested)
                {
                    // A follow-up search that returns nothing gives null from FirstOrDefault,
                    // which ends the loop with the ranges gathered so far.
                    if (primaryRecord == null) break;
                    resultCollector.Add(primaryRecord);

                    // Find all ranged attributes that aren't at the end of their series of ranges.
                    LdapDirectoryObjectAttribute[] rangedAttributesWithMoreRangesAfter = primaryRecord.Attributes.Where(x => x.RangeEnd.HasValue && !x.FinalRange).ToArray();

                    // Exit loop if we've got them all.
                    if (!rangedAttributesWithMoreRangesAfter.Any()) break;

                    // Define names of next ranges to retrieve for all attributes requiring more.
                    string[] nameOfNextRanges = rangedAttributesWithMoreRangesAfter.Select(x => $"{x.LdapAttributeName};range={x.RangeEnd + 1}-*").ToArray();

                    // Retrieve those ranges.
                    primaryRecord = PerformNonPagedSearch(nameOfNextRanges, false).FirstOrDefault();
                }

                // Flattens the attributes of every gathered object, and JoinRangedAttributes
                // combines the pieces of each attribute. The DN is taken from the first object
                // because every follow-up searched the same base.
                IEnumerable<LdapDirectoryObjectAttribute> allAttribs = resultCollector.SelectMany(x => x.Attributes);
                LdapDirectoryObject rec = new LdapDirectoryObject(resultCollector[0].DistinguishedName, LdapDirectoryObjectAttributeCollection.JoinRangedAttributes(allAttribs));
                return new[] { rec };
            }

            // Marshals the names and controls for one search and disposes both unmanaged arrays
            // once the class-level search returns. The control list is rebuilt on each call, so
            // every follow-up carries the same controls as the first search.
            IReadOnlyList<LdapDirectoryObject> PerformNonPagedSearch(IEnumerable<string> attribs, bool isInitialSearch)
            {
                using (UnmanagedItemArray<UnmanagedStringItem> attrs = MarshalStringCollectionToUnmanaged(attribs))
                {
                    List<LdapControl> controls = new List<LdapControl>();
                    if (wantStats)
                    {
                        controls.Add(new SearchStatisticsLdapControl(4u));
                    }

                    // ReferralHandling is read at each call, so changing it between two searches
                    // affects the next one.
                    if (ReferralHandling == LdapReferralHandlingMode.Block) controls.Add(new ServerDomainScopeLdapControl());

                    using (UnmanagedItemArray<IUnmanagedLdapControl> serverControls = MarshalLdapControlCollectionToUnmanaged(controls))
                    {
                        // The this. prefix calls the private class method of the same name instead
                        // of recursing into this local function.
                        return this.PerformNonPagedSearch(session, cleanSearchBase, scope, filter, searchTimeout, wantStats, isInitialSearch, treatNoSuchObjectAsInsufficientRightsFunc, statsReturnedAction, cancelToken, attrs, serverControls);
                    }
                }
            }
        }

        /// <summary>
        /// Delivers each record through recordFoundAction as pages arrive instead of returning a
        /// list. The attribute and control arrays stay allocated until every page has been read and
        /// the page handle has been abandoned.
        /// </summary>
        public void PagedSearch(IntPtr session, string searchBase, SearchScope scope, string filter, uint pageSize, TimeSpan searchTimeout, IEnumerable<string> requiredAttributes, bool wantStats, Action<Dictionary<string, LdapSearchStatsProperty>> statsReturnedAction, Action<LdapDirectoryObject> recordFoundAction, CancellationToken cancelToken)
        {
            // Removes any protocol prefix, as in Search, before the DN reaches native code.
            string cleanSearchBase = LdapStringUtils.EnsureDnDoesNotHaveProtocol(searchBase);

            using (UnmanagedItemArray<UnmanagedStringItem> attrs = MarshalStringCollectionToUnmanaged(requiredAttributes))
            {
                List<LdapControl> controls = new List<LdapControl>();
                if (wantStats)
                {
                    controls.Add(new SearchStatisticsLdapControl(4u));
                }

                if (ReferralHandling == LdapReferralHandlingMode.Block) controls.Add(new ServerDomainScopeLdapControl());

                using (UnmanagedItemArray<IUnmanagedLdapControl> serverControls = MarshalLdapControlCollectionToUnmanaged(controls))
                {
                    PerformPagedSearch(session, cleanSearchBase, scope, filter, pageSize, searchTimeout, wantStats, statsReturnedAction, recordFoundAction, attrs, serverControls, cancelToken);
                }
            }
        }

        #region LDAP_RESULT

        /// <summary>
        /// The call name is used only in the log entry and exception if LdapGetLastError itself
        /// throws. A code not defined in the enum throws ArgumentOutOfRangeException.
        /// </summary>
        public Wldap32Types.LdapRetCode GetLastLdapError() => ConvertReturnCodeToEnum("UNSPECIFIED", Wldap32Externals.LdapGetLastError);

        /// <summary>
        /// On .NET Framework this attribute lets the catch block see corrupted-state exceptions
        /// such as access violations from native code. Such faults are logged and rethrown as
        /// LdapLibraryCorruptionException.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public string GetLdapErrorMessage(Wldap32Types.LdapRetCode ldapError)
        {
            try
            {
                IntPtr strPtr = Wldap32Externals.ldap_err2stringW((uint)ldapError);
                // A zero pointer yields a fixed placeholder text instead of null, so exception
                // messages always have text.
                return strPtr != IntPtr.Zero ? Marshal.PtrToStringUni(strPtr) : "No error description";
            }
            catch (Exception ex)
            {
                logger.Critical(LogEventCategory.LDAP, LogEventFunctionalArea.ErrorHandling, ex, $"LDAP API exception thrown while calling {nameof(Wldap32Externals.ldap_err2stringW)}: {ex.Message}");
                throw new LdapLibraryCorruptionException(nameof(Wldap32Externals.ldap_err2stringW), ex);
            }
        }

        /// <summary>
        /// The cast to int is unchecked by default, so codes above int.MaxValue become negative.
        /// Win32Exception then looks up the system message for that code.
        /// </summary>
        public string GetWin32ErrorMessage(uint errorCode)
        {
            int eCode = (int)errorCode;
            return new Win32Exception(eCode).Message;
        }

        /// <summary>
        /// Same corrupted-state handling as GetLdapErrorMessage. A fault inside LdapMapErrorToWin32
        /// surfaces as LdapLibraryCorruptionException.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public uint MapLdapErrorToWin32Error(Wldap32Types.LdapRetCode retCode)
        {
            try
            {
                return Wldap32Externals.LdapMapErrorToWin32((uint)retCode);
            }
            catch (Exception ex)
            {
                logger.Critical(LogEventCategory.LDAP, LogEventFunctionalArea.ErrorHandling, ex, $"LDAP API exception thrown while calling {nameof(Wldap32Externals.LdapMapErrorToWin32)}: {ex.Message}");
                throw new LdapLibraryCorruptionException(nameof(Wldap32Externals.LdapMapErrorToWin32), ex);
            }
        }


        /// <summary>
        /// Registers HandleReferral as the query-for-connection callback and then sets the referral
        /// option, so that referrals reach the callback and are logged. The callback structure is
        /// copied into HGlobal memory whose pointer is handed to the session.
        /// </summary>
        public void EnableReferralLogging(IntPtr session)
        {
            Wldap32Types.LDAP_REFERRAL_CALLBACK referralCallback = new Wldap32Types.LDAP_REFERRAL_CALLBACK()
            {
                QueryForConnection = Marshal.GetFunctionPointerForDelegate(HandleReferral)
            };
            // The size field is filled from Marshal.SizeOf of the populated structure before the
            // structure is copied to unmanaged memory, so the copy carries the size.
            referralCallback.SizeOfCallbacks = (uint)Marshal.SizeOf(referralCallback);

            // This memory must live for the lifetime of the session so we can't clean it up at will because someone might use the memory.  We can't really clean it up yet.
            IntPtr refCallbackPtr = Marshal.AllocHGlobal(Marshal.SizeOf(referralCallback));
            Marshal.StructureToPtr(referralCallback, refCallbackPtr, false);

            // Counting is per call, not per session. Enabling twice on one session raises the
            // count twice and needs two disable calls to clear StaticLogger.
            StaticLoggerRefCount++;
            if (StaticLoggerRefCount == 1) StaticLogger = logger;

            // The pointer overload passes refCallbackPtr itself as the option value, so the
            // session refers to the HGlobal block directly.
            SetSessionOption(session, Wldap32Types.LDAP_OPT_REFERRAL_CALLBACK, refCallbackPtr);
            // The value 96 is passed as given, wrapped in an IntPtr, through the pointer overload.
            SetSessionOption(session, Wldap32Types.LDAP_OPT_REFERRALS, new IntPtr(96));
        }

        /// <summary>
        /// Only the referral option is reset to zero. The callback registered by
        /// EnableReferralLogging stays set on the session.
        /// </summary>
        public void DisableReferralLogging(IntPtr session)
        {
            SetSessionOption(session, Wldap32Types.LDAP_OPT_REFERRALS, IntPtr.Zero);

            // There is no lower bound on the count. StaticLogger is cleared only when the count
            // lands exactly on zero.
            StaticLoggerRefCount--;
            if (StaticLoggerRefCount == 0) StaticLogger = null;
        }

        /// <summary>
        /// Because the delegate is held in a static field, it stays reachable for the garbage
        /// collector, which the function pointer taken in EnableReferralLogging relies on. It logs
        /// the referral target and the identity the process runs under. Any exception is written to
        /// the console so that none propagates into the native caller.
        /// </summary>
        private static Wldap32Types.LDAP_REFERRAL_CALLBACK_QUERYFORCONNECTION HandleReferral = (IntPtr primaryConnection, IntPtr referralFromConnection, string newDN, string hostName, uint portNumber, IntPtr secAuthIdentity, IntPtr currentUserToken, out IntPtr connectionToUse) =>
        {
            try
            {
                using (WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal windowsPrincipal = new WindowsPrincipal(windowsIdentity);
                    string callerIdentity = windowsPrincipal.Identity.Name;
                    // StaticLogger may be null when no instance has referral logging enabled. The
                    // ?. then skips the log entry, but the identity lookup still runs.
                    StaticLogger?.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.General, $"RECEIVED LDAP REFERRAL TO {newDN} ON {hostName}:{portNumber} - CALLER IDENTITY: {callerIdentity}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

            // A zero connectionToUse with a success code leaves the LDAP runtime to open the
            // referral connection itself.
            connectionToUse = IntPtr.Zero;
            return (uint)Wldap32Types.LdapRetCode.LDAP_SUCCESS;
        };

        /// <summary>
        /// Maps the LDAP code to a Win32 code and fetches the text for both. Each lookup is a
        /// native call and can itself throw LdapLibraryCorruptionException instead of returning the
        /// exception object.
        /// </summary>
        private LdapCallException CreateLdapCallException(string ldapCallName, Wldap32Types.LdapRetCode ldapReturnCode)
        {
            uint win32ReturnCode = MapLdapErrorToWin32Error(ldapReturnCode);
            return new LdapCallException
                (
                    ldapCallName,
                    ldapReturnCode,
                    GetLdapErrorMessage(ldapReturnCode),
                    win32ReturnCode,
                    GetWin32ErrorMessage(win32ReturnCode)
                );
        }

        /// <summary>
        /// Same as the overload above, with a leading message that callers use to name the DN,
        /// identity or search involved.
        /// </summary>
        private LdapCallException CreateLdapCallException(string message, string ldapCallName, Wldap32Types.LdapRetCode ldapReturnCode)
        {
            uint win32ReturnCode = MapLdapErrorToWin32Error(ldapReturnCode);
            return new LdapCallException
                (
                    message,
                    ldapCallName,
                    ldapReturnCode,
                    GetLdapErrorMessage(ldapReturnCode),
                    win32ReturnCode,
                    GetWin32ErrorMessage(win32ReturnCode)
                );
        }

        /// <summary>
        /// Numeric options go through the by-reference uint overload of SetSessionOption, which
        /// calls ldap_set_option.
        /// </summary>
        private void SetNumericOption(IntPtr session, uint option, uint value)
        {
            SetSessionOption(session, option, value);
        }

        private uint GetNumericOption(IntPtr session, uint option)
        {
            // The option value that the getter writes into the pointer-sized out slot is read back
            // as a number. IntPtr.ToInt32 throws OverflowException on 64-bit if the slot holds a
            // value outside the int range.
            return (uint)GetSessionOption(session, option).ToInt32();
        }

        private void SetBooleanOption(IntPtr session, LdapSessionOption option, bool enabled)
        {
            // true becomes 1 and false becomes 0. GetBooleanOption reads the value back with the
            // same mapping.
            SetNumericOption(session, MapLdapOption(option), enabled ? 1u : 0u);
        }

        private bool GetBooleanOption(IntPtr session, LdapSessionOption option)
        {
            uint numericOption = GetNumericOption(session, MapLdapOption(option));
            // Any value other than 1, including other non-zero values, reads as false.
            if (numericOption == 1) return true;
            return false;
        }

        private void SetSessionOption(IntPtr session, uint option, IntPtr valuePtr)
        {
            // Pointer overload: passes valuePtr itself through ldap_set_optionW. It is used for
            // the referral callback block and the referral option.
            Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_set_optionW), () => Wldap32Externals.ldap_set_optionW(session, option, valuePtr));
            if (Wldap32Types.IsSuccess(returnCode)) return;
            throw CreateLdapCallException(nameof(Wldap32Externals.ldap_set_optionW), returnCode);
        }

        private void SetSessionOption(IntPtr session, uint option, uint value)
        {
            // Number overload: passes the uint by reference through ldap_set_option so the library
            // reads the value from the local.
            Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_set_option), () => Wldap32Externals.ldap_set_option(session, option, ref value));
            if (Wldap32Types.IsSuccess(returnCode)) return;
            throw CreateLdapCallException(nameof(Wldap32Externals.ldap_set_option), returnCode);
        }

        private IntPtr GetSessionOption(IntPtr session, uint option)
        {
            IntPtr valuePtr = IntPtr.Zero;
            // Returns the raw pointer-sized value. Callers decide whether it is a number, as in
            // GetNumericOption, or the address of a string, as in GetConnectedDcHost.
            Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_get_optionW), () => Wldap32Externals.ldap_get_optionW(session, option, out valuePtr));
            if (Wldap32Types.IsSuccess(returnCode)) return valuePtr;
            throw CreateLdapCallException(nameof(Wldap32Externals.ldap_get_optionW), returnCode);
        }

        private uint MapProtocolVersion(LdapProtocolVersion version)
        {
            // Maps the three numbered enum values to the Wldap32 constants. LdapVersionNext and
            // any other value fall to the default branch and throw.
            switch (version)
            {
                case LdapProtocolVersion.LdapVersion1:
                    return Wldap32Types.LDAP_VERSION1;
                case LdapProtocolVersion.LdapVersion2:
                    return Wldap32Types.LDAP_VERSION2;
                case LdapProtocolVersion.LdapVersion3:
                    return Wldap32Types.LDAP_VERSION3;
                default:
                    throw new ArgumentOutOfRangeException(nameof(version), version, "LDAP protocol version not supported.");
            }
        }

        private LdapProtocolVersion MapProtocolVersion(uint version)
        {
            // Reverse mapping used when reading the option. Unknown numbers become LdapVersionNext
            // instead of throwing.
            switch (version)
            {
                case Wldap32Types.LDAP_VERSION1:
                    return LdapProtocolVersion.LdapVersion1;
                case Wldap32Types.LDAP_VERSION2:
                    return LdapProtocolVersion.LdapVersion2;
                case Wldap32Types.LDAP_VERSION3:
                    return LdapProtocolVersion.LdapVersion3;
                default:
                    return LdapProtocolVersion.LdapVersionNext;
            }
        }

        private uint MapLdapOption(LdapSessionOption option)
        {
            // UseEncryption maps to the bare literal 150, and AutoReconnect to a named constant.
            // Any other enum value throws ArgumentOutOfRangeException.
            switch (option)
            {
                case LdapSessionOption.UseEncryption:
                    return 150u;
                case LdapSessionOption.AutoReconnect:
                    return Wldap32Types.LDAP_OPT_AUTO_RECONNECT;
                default:
                    throw new ArgumentOutOfRangeException(nameof(option), option, "LDAP option value not supported.");
            }
        }

        #endregion

        #region LDAP_SEARCH

        private uint MapScope(SearchScope scope)
        {
            // Maps the managed scope to the numbers passed to the native search calls: base 0,
            // one-level 1, subtree 2.
            switch (scope)
            {
                case SearchScope.Base:
                    return 0u;
                case SearchScope.OneLevel:
                    return 1u;
                case SearchScope.Subtree:
                    return 2u;
                default:
                    throw new ArgumentOutOfRangeException(nameof(scope));
            }
        }

        /// <summary>
        /// Releases the page handle with ldap_search_abandon_page. It is called from a finally
        /// block, so an exception thrown here replaces any exception already propagating out of the
        /// page loop.
        /// </summary>
        private void EndPagedSearch(IntPtr session, IntPtr searchHandle)
        {
            Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_search_abandon_page), () => Wldap32Externals.ldap_search_abandon_page(session, searchHandle));
            if (Wldap32Types.IsSuccess(returnCode)) return;
            throw CreateLdapCallException(nameof(Wldap32Externals.ldap_search_abandon_page), returnCode);
        }

        private UnmanagedItemArray<UnmanagedStringItem> MarshalStringCollectionToUnmanaged(IEnumerable<string> values)
        {
            // Each name is wrapped in an UnmanagedStringItem owned by the returned array. Every
            // caller in this class disposes that array with a using block.
            return new UnmanagedItemArray<UnmanagedStringItem>(values.Select(x => new UnmanagedStringItem(x)));
        }

        private UnmanagedItemArray<IUnmanagedLdapControl> MarshalLdapControlCollectionToUnmanaged(IEnumerable<LdapControl> values)
        {
            // Each control produces its own unmanaged form through MarshalToUnmanaged. The array
            // that receives them is disposed by the callers' using blocks.
            return new UnmanagedItemArray<IUnmanagedLdapControl>(values.Select(x => x.MarshalToUnmanaged()));
        }

        private UnmanagedItemArray<UnmanagedLdapAttribute> MarshalAttributeCollectionToUnmanaged(IEnumerable<LdapDirectoryObjectAttribute> attributes, uint oper)
        {
            // LDAP add requires each attribute to carry at least one value, so attributes with no
            // values are skipped for add. {cn:[a], description:[]} sends only cn. Other operations
            // send every attribute as given.
            if (oper == Wldap32Types.LDAP_MOD_ADD) return new UnmanagedItemArray<UnmanagedLdapAttribute>(attributes.Where(x => x.Values.Count > 0).Select(x => new UnmanagedLdapAttribute(x, oper)));
            return new UnmanagedItemArray<UnmanagedLdapAttribute>(attributes.Select(x => new UnmanagedLdapAttribute(x, oper)));
        }

        private void DeleteLeafObject(IntPtr session, string ldapPath)
        {
            // The cleaned DN goes to the native call, while the failure message shows the path
            // exactly as the caller passed it.
            string cleanLdapPath = LdapStringUtils.EnsureDnDoesNotHaveProtocol(ldapPath);
            Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_delete_ext_sW), () => Wldap32Externals.ldap_delete_ext_sW(session, cleanLdapPath, IntPtr.Zero, IntPtr.Zero));
            if (Wldap32Types.IsSuccess(returnCode)) return;
            throw CreateLdapCallException("Unable to delete leaf object: " + ldapPath, nameof(Wldap32Externals.ldap_delete_ext_sW), returnCode);
        }

        /// <summary>
        /// Deletes the object and its subtree in a single request by attaching
        /// DeleteTreeLdapControl.
        /// </summary>
        private void DeleteObjectTree(IntPtr session, string ldapPath)
        {
            string cleanLdapPath = LdapStringUtils.EnsureDnDoesNotHaveProtocol(ldapPath);

            // Retry as long as the server reports that the admin limit was exceeded
            List<LdapControl> controls = new List<LdapControl>(new[] { new DeleteTreeLdapControl() });
            Wldap32Types.LdapRetCode returnCode;

            do
            {
                // Each pass marshals a fresh control array and disposes it right after the call.
                // The loop has no count limit, so it ends only when the server returns some other
                // code.
                using (UnmanagedItemArray<IUnmanagedLdapControl> unmanagedServerControls = MarshalLdapControlCollectionToUnmanaged(controls))
                {
                    returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_delete_ext_sW), () => Wldap32Externals.ldap_delete_ext_sW(session, cleanLdapPath, unmanagedServerControls.ItemPointer, IntPtr.Zero));
                }
            }
            while (returnCode == Wldap32Types.LdapRetCode.LDAP_ADMIN_LIMIT_EXCEEDED);

            // Any other failure, including insufficient rights, becomes an LdapCallException.
            // DeleteObject checks that exception to decide whether to use the slow fallback.
            if (Wldap32Types.IsSuccess(returnCode)) return;

            throw CreateLdapCallException("Unable to recursively delete object: " + ldapPath, nameof(Wldap32Externals.ldap_delete_ext_sW), returnCode);
        }

        /// <summary>
        /// Deletes an object tree by deleting each child object in turn and then the object itself.
        /// 
        /// Used when the recursive delete is refused for insufficient rights.
        /// </summary>
        private void DeleteObjectTreeUnrestrictedButSlow(IntPtr session, string ldapPath, uint searchPageSize, TimeSpan searchTimeout)
        {
            // Works depth-first: all direct children are listed before any delete starts, each
            // child's subtree is removed by recursion, then the now-empty object is deleted as a
            // leaf. Recursion depth equals the depth of the tree below ldapPath.
            string cleanLdapPath = LdapStringUtils.EnsureDnDoesNotHaveProtocol(ldapPath);
            List<string> children = new List<string>();

            // (objectClass=*) matches every child. Only objectGUID is requested because the
            // callback uses nothing but the DN. CancellationToken.None means this listing cannot
            // be cancelled.
            PagedSearch(session, cleanLdapPath, SearchScope.OneLevel, "(objectClass=*)", searchPageSize, searchTimeout, new[] { "objectGUID" }, false, null, obj =>
            {
                children.Add(obj.DistinguishedName);
            }, CancellationToken.None);

            // Now we have a list of the children
            foreach (string dn in children)
            {
                // Delete each of them
                DeleteObjectTreeUnrestrictedButSlow(session, dn, searchPageSize, searchTimeout);
            }

            // Runs after every child subtree has been removed, using the plain delete without the
            // tree control.
            DeleteLeafObject(session, cleanLdapPath);
        }

        /// <summary>
        /// Runs one synchronous search with the prepared attribute and control arrays, turns
        /// failure codes into exceptions, and parses the entries. The native result message is
        /// always freed in the finally block.
        /// </summary>
        private IReadOnlyList<LdapDirectoryObject> PerformNonPagedSearch(IntPtr session, string searchBase, SearchScope scope, string filter, TimeSpan searchTimeout, bool wantStats, bool isInitialSearch, Func<bool> treatNoSuchObjectAsInsufficientRightsFunc, Action<Dictionary<string, LdapSearchStatsProperty>> statsReturnedAction, CancellationToken cancelToken, UnmanagedItemArray<UnmanagedStringItem> unmanagedAttrs, UnmanagedItemArray<IUnmanagedLdapControl> unmanagedServerControls)
        {
            // The flag only changes the trace text, which separates a new search from a follow-up
            // for the next attribute range.
            if (isInitialSearch) logger.Trace(LogEventCategory.LDAP, LogEventFunctionalArea.General, $"NEW SEARCH: SEARCH_BASE={searchBase} - SCOPE={scope} - FILTER={filter}");
            else logger.Trace(LogEventCategory.LDAP, LogEventFunctionalArea.General, $"CONTINUED RANGED ATTRIBUTE SEARCH: SEARCH_BASE={searchBase} - SCOPE={scope} - FILTER={filter}");

            // Same whole-second rounding as Connect. For example, 29.6 s becomes 30.
            Wldap32Types.LDAP_TIMEVAL timeout = new Wldap32Types.LDAP_TIMEVAL { tv_sec = Convert.ToInt32(searchTimeout.TotalSeconds) };

            IntPtr results = IntPtr.Zero;

            // Runs before the try block, and the result pointer is still freed in the finally. The
            // zero after the attribute pointer asks for values as well as names, and the zero
            // before the out argument sets no size limit.
            Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_search_ext_sW), () => Wldap32Externals.ldap_search_ext_sW(session, searchBase, MapScope(scope), filter, unmanagedAttrs.ItemPointer, 0, unmanagedServerControls.ItemPointer, IntPtr.Zero, ref timeout, 0, out results));
            try
            {
                // No such object normally yields an empty list. The caller's function may instead
                // turn it into insufficient rights, which then throws below. A null function
                // counts as false.
                if (returnCode == Wldap32Types.LdapRetCode.LDAP_NO_SUCH_OBJECT)
                {
                    bool treatThisAsAccessDenied = treatNoSuchObjectAsInsufficientRightsFunc?.Invoke() ?? false;
                    if (treatThisAsAccessDenied) returnCode = Wldap32Types.LdapRetCode.LDAP_INSUFFICIENT_RIGHTS;
                    else return new LdapDirectoryObject[0];
                }

                if (!Wldap32Types.IsSuccess(returnCode))
                {
                    throw CreateLdapCallException($"Unable to perform non-paged search: {searchBase} - {scope} - {filter}", nameof(Wldap32Externals.ldap_search_ext_sW), returnCode);
                }

                List<LdapDirectoryObject> result = ParseNonPagedSearchResults(session, searchBase, scope, filter, wantStats, statsReturnedAction, cancelToken, unmanagedAttrs, results);

                // A base search whose single object comes back with no attributes, or with only
                // distinguishedName, is treated as access denied and throws with insufficient
                // rights. An object with only distinguishedName throws; one that also has cn
                // passes.
                if (scope == SearchScope.Base && result.Count == 1 && (result[0].Attributes.Count == 0 || (result[0].Attributes.Count == 1 && string.Equals(result[0].Attributes[0].LdapAttributeName, "distinguishedName", StringComparison.OrdinalIgnoreCase))))
                {
                    throw CreateLdapCallException($"Non-paged search for single object returned no attributes, indicating insufficient rights. [{searchBase} - {filter}]", nameof(Wldap32Externals.ldap_search_ext_sW), Wldap32Types.LdapRetCode.LDAP_INSUFFICIENT_RIGHTS);
                }

                return result;
            }
            finally
            {
                // Runs even when an exception was thrown above, so the message is freed once on
                // every path.
                if (results != IntPtr.Zero)
                {
                    FreeLdapMessage(results);
                }
            }
        }

        /// <summary>
        /// Statistics are parsed from the result message before its entries are read. Entries
        /// without a DN are skipped, and a DN seen earlier (case-insensitively) is skipped.
        /// Cancellation stops the walk and returns what has been collected so far.
        /// </summary>
        private List<LdapDirectoryObject> ParseNonPagedSearchResults(IntPtr session, string searchBase, SearchScope scope, string filter, bool wantStats, Action<Dictionary<string, LdapSearchStatsProperty>> statsReturnedAction, CancellationToken cancelToken, UnmanagedItemArray<UnmanagedStringItem> unmanagedAttrs, IntPtr results)
        {
            if (wantStats)
            {
                Dictionary<string, LdapSearchStatsProperty> stats = ParseSearchStatsFromLdap(session, results, searchBase, filter, scope);
                statsReturnedAction?.Invoke(stats);
            }

            HashSet<string> resultRecordDns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<LdapDirectoryObject> resultList = new List<LdapDirectoryObject>();

            // Each step checks cancellation before reading the next entry. Entries belong to the
            // result message and are not freed one by one.
            for (IntPtr current = Wldap32Externals.ldap_first_entry(session, results); current != IntPtr.Zero && !cancelToken.IsCancellationRequested; current = Wldap32Externals.ldap_next_entry(session, current))
            {
                string currentResultDn = GetEntryDistinguishedName(session, current);
                if (currentResultDn != null)
                {
                    if (resultRecordDns.Add(currentResultDn))
                    {
                        // The requested attribute count is used only as the initial list capacity.
                        // The callback appends each parsed record to resultList.
                        ParseSearchResultRecord(session, current, currentResultDn, unmanagedAttrs.Items.Length, rec => resultList.Add(rec), cancelToken);
                    }
                }
            }

            return resultList;
        }

        /// <summary>
        /// Opens a page handle, then fetches and parses pages until the end of the results or until
        /// cancellation. The DN set is shared by all pages, so an entry repeated on a later page is
        /// reported once. The finally block abandons the handle on every exit, normal or not.
        /// </summary>
        private void PerformPagedSearch(IntPtr session, string searchBase, SearchScope scope, string filter, uint pageSize, TimeSpan searchTimeout, bool wantStats, Action<Dictionary<string, LdapSearchStatsProperty>> statsReturnedAction, Action<LdapDirectoryObject> recordFoundAction, UnmanagedItemArray<UnmanagedStringItem> unmanagedAttrs, UnmanagedItemArray<IUnmanagedLdapControl> unmanagedServerControls, CancellationToken cancelToken)
        {
            logger.Trace(LogEventCategory.LDAP, LogEventFunctionalArea.General, $"NEW SEARCH (PAGED): SEARCH_BASE={searchBase} - SCOPE={scope} - FILTER={filter}");

            HashSet<string> resultRecordDns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            IntPtr searchHandle = InitPagedSearch(session, searchBase, scope, filter, pageSize, searchTimeout, unmanagedAttrs.ItemPointer, unmanagedServerControls.ItemPointer);
            try
            {
                bool statsCaptured = false;

                while (!cancelToken.IsCancellationRequested)
                {
                    // Each page fetch uses the same page size and timeout as the initial call.
                    PageSearchState state = NextPageInSearch(session, searchHandle, pageSize, searchTimeout, out IntPtr results);

                    switch (state)
                    {
                        // The search ends normally here, and the finally block abandons the
                        // handle.
                        case PageSearchState.EndOfResults:
                            return;

                        case PageSearchState.Timeout:
                            // A timeout that still returned a message falls through and is
                            // processed like a normal page, which also frees that message.
                            if (results != IntPtr.Zero)
                            {
                                // This shouldn't happen, but may as well handle it.
                                break;
                            }

                            // We'll check for cancellation and try again
                            continue;

                        case PageSearchState.MoreDataAvailable:
                            break;
                    }

                    // Statistics are read only from the first page that is processed. This happens
                    // before ParseSearchResultsPage frees the message.
                    if (wantStats && !statsCaptured)
                    {
                        Dictionary<string, LdapSearchStatsProperty> stats = ParseSearchStatsFromLdap(session, results, searchBase, filter, scope);
                        statsReturnedAction?.Invoke(stats);
                        statsCaptured = true;
                    }

                    // This call frees results in its finally block, so the message must not be
                    // used after it.
                    ParseSearchResultsPage(session, recordFoundAction, resultRecordDns, results, unmanagedAttrs, cancelToken);
                }
            }
            finally
            {
                EndPagedSearch(session, searchHandle);
            }
        }

        /// <summary>
        /// Opens a page handle with ldap_search_init_pageW. The timeout is rounded to whole seconds
        /// by Convert.ToUInt32, which throws OverflowException for a span that rounds below zero.
        /// Success is decided only by a non-zero handle; LdapGetLastError supplies the code for the
        /// exception.
        /// </summary>
        private IntPtr InitPagedSearch(IntPtr session, string searchBase, SearchScope scope, string filter, uint pageSize, TimeSpan searchTimeout, IntPtr requiredAttributes, IntPtr serverControls)
        {
            IntPtr searchHandle = IntPtr.Zero;

            Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_search_init_pageW), () =>
            {
                searchHandle = Wldap32Externals.ldap_search_init_pageW(session, searchBase, MapScope(scope), filter, requiredAttributes, 0, serverControls, IntPtr.Zero, Convert.ToUInt32(searchTimeout.TotalSeconds), pageSize, IntPtr.Zero);
                return Wldap32Externals.LdapGetLastError();
            });

            if (searchHandle != IntPtr.Zero) return searchHandle;
            throw CreateLdapCallException(nameof(Wldap32Externals.ldap_search_init_pageW), returnCode);
        }

        /// <summary>
        /// Fetches one page with ldap_get_next_page_s and maps the code. Success gives
        /// MoreDataAvailable, no results returned gives EndOfResults, time limit exceeded gives
        /// Timeout, and anything else throws. The entry-count output is discarded.
        /// </summary>
        private PageSearchState NextPageInSearch(IntPtr session, IntPtr searchHandle, uint pageSize, TimeSpan searchTimeout, out IntPtr results)
        {
            IntPtr resultPtr = IntPtr.Zero;

            Wldap32Types.LDAP_TIMEVAL timeout = new Wldap32Types.LDAP_TIMEVAL { tv_sec = Convert.ToInt32(searchTimeout.TotalSeconds) };
            Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_get_next_page_s), () => Wldap32Externals.ldap_get_next_page_s(session, searchHandle, ref timeout, pageSize, out _, out resultPtr));

            // The result pointer is handed out in every returned state so the caller can see
            // whether a timeout still delivered data.
            results = resultPtr;

            if (returnCode != Wldap32Types.LdapRetCode.LDAP_SUCCESS)
            {
                if (returnCode == Wldap32Types.LdapRetCode.LDAP_NO_RESULTS_RETURNED) return PageSearchState.EndOfResults;
                if (returnCode == Wldap32Types.LdapRetCode.LDAP_TIMELIMIT_EXCEEDED) return PageSearchState.Timeout;
                throw CreateLdapCallException(nameof(Wldap32Externals.ldap_get_next_page_s), returnCode);
            }
            return PageSearchState.MoreDataAvailable;
        }

        /// <summary>
        /// Walks one page's entries, skipping entries without a DN and DNs already seen earlier in
        /// the same search, and hands each new record to recordFoundAction. It frees the page
        /// message in finally, so the caller must not touch results afterwards.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void ParseSearchResultsPage(IntPtr session, Action<LdapDirectoryObject> recordFoundAction, HashSet<string> resultDeduper, IntPtr results, UnmanagedItemArray<UnmanagedStringItem> unmanagedAttrs, CancellationToken cancelToken)
        {
            try
            {
                for (IntPtr current = Wldap32Externals.ldap_first_entry(session, results); current != IntPtr.Zero && !cancelToken.IsCancellationRequested; current = Wldap32Externals.ldap_next_entry(session, current))
                {
                    string currentResultDn = GetEntryDistinguishedName(session, current);
                    if (currentResultDn != null)
                    {
                        if (resultDeduper.Add(currentResultDn))
                        {
                            ParseSearchResultRecord(session, current, currentResultDn, unmanagedAttrs.Items.Length, recordFoundAction, cancelToken);
                        }
                    }
                }
            }
            finally
            {
                if (results != IntPtr.Zero)
                {
                    FreeLdapMessage(results);
                }
            }
        }

        /// <summary>
        /// Seeds the dictionary with the Base DN, Filter and Scope entries, then parses the result
        /// with ldap_parse_resultW; the false argument leaves the message for the caller to free.
        /// It scans the returned server controls for the one whose OID equals the literal, copies
        /// that control's value bytes and has statsParser decode them. The native strings and
        /// arrays from the parse are freed in finally.
        /// </summary>
        private Dictionary<string, LdapSearchStatsProperty> ParseSearchStatsFromLdap(IntPtr session, IntPtr results, string searchBase, string filter, SearchScope scope)
        {
            // Keys compare case-insensitively under the current culture, so a parser entry named
            // 'filter' collides with the seeded 'Filter'.
            Dictionary<string, LdapSearchStatsProperty> statsReturned = new Dictionary<string, LdapSearchStatsProperty>(StringComparer.CurrentCultureIgnoreCase);

            LdapSearchStatsProperty baseDnProp = new LdapSearchStatsProperty("Base DN", searchBase, false);
            statsReturned.Add(baseDnProp.Name, baseDnProp);

            LdapSearchStatsProperty filterProp = new LdapSearchStatsProperty("Filter", filter, false);
            statsReturned.Add(filterProp.Name, filterProp);

            // Enum.GetName returns null for a scope value the enum does not define, which leaves
            // that entry's value null.
            LdapSearchStatsProperty scopeProp = new LdapSearchStatsProperty("Scope", Enum.GetName(typeof(SearchScope), scope), false);
            statsReturned.Add(scopeProp.Name, scopeProp);

            IntPtr matchedDns = IntPtr.Zero;
            IntPtr errMsg = IntPtr.Zero;
            IntPtr serverControls = IntPtr.Zero;
            IntPtr referrals = IntPtr.Zero;

            // A failing parse throws before the try block, so the finally block with its free
            // calls does not run on this path.
            Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_parse_resultW), () => Wldap32Externals.ldap_parse_resultW(session, results, out _, out matchedDns, out errMsg, out referrals, out serverControls, false));
            if (!Wldap32Types.IsSuccess(returnCode))
            {
                throw CreateLdapCallException(nameof(Wldap32Externals.ldap_parse_resultW), returnCode);
            }

            try
            {
                int controlIndex = 0;
                // The controls arrive as a zero-terminated array of pointers, read one
                // pointer-sized slot at a time. A zero array pointer skips the loop, and the
                // statistics then hold only the three seeded entries.
                while (serverControls != IntPtr.Zero)
                {
                    IntPtr ptrControlMarshalled = Marshal.ReadIntPtr(serverControls, IntPtr.Size * controlIndex);
                    if (ptrControlMarshalled == IntPtr.Zero)
                    {
                        break;
                    }

                    Wldap32Types.LDAPControlW control = (Wldap32Types.LDAPControlW)Marshal.PtrToStructure(ptrControlMarshalled, typeof(Wldap32Types.LDAPControlW));

                    if (string.Equals(control.ldctl_oid, "1.2.840.113556.1.4.970"))
                    {
                        // bv_len gives the byte count. A zero length produces an empty array that
                        // is still passed to the parser.
                        byte[] encodedData = new byte[control.ldctl_value.bv_len];
                        Marshal.Copy(control.ldctl_value.bv_val, encodedData, 0, encodedData.Length);

                        IReadOnlyList<LdapSearchStatsProperty> serverStats = statsParser.Parse(encodedData);
                        foreach (LdapSearchStatsProperty stat in serverStats)
                        {
                            // A parser entry is added when its name is new. It replaces an
                            // existing entry only if that entry's text is blank, so a non-empty
                            // Filter passed in wins over a parser Filter, while an empty one is
                            // overwritten.
                            if (!statsReturned.ContainsKey(stat.Name)) statsReturned.Add(stat.Name, stat);
                            else if (string.IsNullOrWhiteSpace(statsReturned[stat.Name].StringValue)) statsReturned[stat.Name] = stat;
                        }

                        // Only the first matching control is read. Later controls are ignored.
                        break;
                    }

                    controlIndex++;
                }

                return statsReturned;
            }
            finally
            {
                Wldap32Externals.ldap_memfreeW(matchedDns);
                Wldap32Externals.ldap_memfreeW(errMsg);

                // The free calls run in order. A failure freeing the referrals throws before the
                // controls are freed, and an exception thrown in finally replaces any exception
                // from the try block.
                returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_value_freeW), () => Wldap32Externals.ldap_value_freeW(referrals));
                if (!Wldap32Types.IsSuccess(returnCode))
                {
                    throw CreateLdapCallException(nameof(Wldap32Externals.ldap_value_freeW), returnCode);
                }

                returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_controls_freeW), () => Wldap32Externals.ldap_controls_freeW(serverControls));
                if (!Wldap32Types.IsSuccess(returnCode))
                {
                    throw CreateLdapCallException(nameof(Wldap32Externals.ldap_controls_freeW), returnCode);
                }
            }
        }

        /// <summary>
        /// Walks one entry's attributes with ldap_first_attributeW and ldap_next_attributeW, which
        /// share the BER cursor in currentAttrib. Names repeated within the entry, compared
        /// case-insensitively, are read once. Values are copied out, ranged names are split into
        /// base name and bounds, and the finished record goes to recordFoundAction unless
        /// cancellation was seen.
        /// </summary>
        private void ParseSearchResultRecord(IntPtr session, IntPtr currentResult, string currentResultDn, int attribCount, Action<LdapDirectoryObject> recordFoundAction, CancellationToken cancelToken)
        {
            // The requested attribute count is only a capacity hint. The server may return more or
            // fewer attributes than were requested.
            List<LdapDirectoryObjectAttribute> attribs = new List<LdapDirectoryObjectAttribute>(attribCount);

            IntPtr currentAttrib = IntPtr.Zero;
            IntPtr attribNamePtr = IntPtr.Zero;

            Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_first_attributeW), () =>
            {
                attribNamePtr = Wldap32Externals.ldap_first_attributeW(session, currentResult, out currentAttrib);
                return Wldap32Externals.LdapGetLastError();
            });

            // A zero name with a success code means the entry has no attributes. The loop is
            // skipped and a record with an empty attribute list is delivered.
            if (attribNamePtr == IntPtr.Zero)
            {
                if (!Wldap32Types.IsSuccess(returnCode))
                {
                    throw CreateLdapCallException(nameof(Wldap32Externals.ldap_first_attributeW), returnCode);
                }
            }

            HashSet<string> attribDedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            while (attribNamePtr != IntPtr.Zero && !cancelToken.IsCancellationRequested)
            {
                string attribName = Marshal.PtrToStringUni(attribNamePtr);

                // Add returns false for a name already seen, so that name's values are not read
                // again. Its native name string is still freed below.
                if (attribDedup.Add(attribName))
                {
                    IntPtr valuesPtr = IntPtr.Zero;
                    returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_get_values_lenW), () =>
                    {
                        valuesPtr = Wldap32Externals.ldap_get_values_lenW(session, currentResult, attribName);
                        return Wldap32Externals.LdapGetLastError();
                    });

                    // A zero values pointer with a success code means there are no values, and the
                    // attribute is left out of the record.
                    if (valuesPtr == IntPtr.Zero)
                    {
                        if (!Wldap32Types.IsSuccess(returnCode))
                        {
                            throw CreateLdapCallException(nameof(Wldap32Externals.ldap_get_values_lenW), returnCode);
                        }
                    }
                    else
                    {
                        // If this is a ranged attribute name, rip it apart to get the actual attribute name, values, and ranged information
                        IReadOnlyList<byte[]> values = ReadValuesFromCurrentAttribute(valuesPtr);
                        // The count passed is the count after empty values were filtered out. That
                        // filtered count is what sets the end of a final range.
                        Tuple<string, int, int, bool> ranged = IfRangedAttributeParseName(attribName, values.Count);

                        // The full name and the base name are both stored, followed by begin, end
                        // and the final flag. For 'member;range=0-1499' that is 'member', 0, 1499,
                        // false. A plain name is passed twice with null bounds and false.
                        LdapDirectoryObjectAttribute attrib = new LdapDirectoryObjectAttribute(attribName, ranged?.Item1 ?? attribName, ranged?.Item2, ranged?.Item3, ranged?.Item4 ?? false, values.Select(LdapDirectoryObjectAttributeTypeUnawareValue.FromRawBytes));
                        attribs.Add(attrib);
                    }
                }

                // Each returned name is freed after use, whether it was a duplicate or not.
                Wldap32Externals.ldap_memfreeW(attribNamePtr);

                returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_next_attributeW), () =>
                {
                    attribNamePtr = Wldap32Externals.ldap_next_attributeW(session, currentResult, currentAttrib);
                    return Wldap32Externals.LdapGetLastError();
                });

                if (attribNamePtr == IntPtr.Zero)
                {
                    if (!Wldap32Types.IsSuccess(returnCode))
                    {
                        throw CreateLdapCallException(nameof(Wldap32Externals.ldap_next_attributeW), returnCode);
                    }
                }
            }

            if (currentAttrib != IntPtr.Zero)
            {
                // The second argument, 0, tells ber_free to leave the underlying buffer alone,
                // because that buffer belongs to the entry message. The cursor is released here
                // even when cancellation cut the loop short.
                Wldap32Externals.ber_free(currentAttrib, 0);
            }

            // A record interrupted by cancellation is dropped instead of being delivered
            // half-read.
            if (cancelToken.IsCancellationRequested) return;

            attribs.TrimExcess();

            LdapDirectoryObject current = new LdapDirectoryObject(currentResultDn, attribs);

            attribs.Clear();

            recordFoundAction?.Invoke(current);
        }

        /// <summary>
        /// Copies the DN string and frees the native copy inside the lambda. Returns null when
        /// ldap_get_dnW gives zero, and both callers skip such entries. Failure is judged only by
        /// LdapGetLastError, which is read even after a successful call.
        /// </summary>
        private string GetEntryDistinguishedName(IntPtr session, IntPtr entry)
        {
            string entryDn = null;

            Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_get_dnW), () =>
            {
                IntPtr dnPtr = Wldap32Externals.ldap_get_dnW(session, entry);
                if (dnPtr != IntPtr.Zero)
                {
                    entryDn = Marshal.PtrToStringUni(dnPtr);
                    Wldap32Externals.ldap_memfreeW(dnPtr);
                }

                return Wldap32Externals.LdapGetLastError();
            });

            if (!Wldap32Types.IsSuccess(returnCode))
            {
                throw CreateLdapCallException(nameof(Wldap32Externals.ldap_get_dnW), returnCode);
            }

            return entryDn;
        }

        /// <summary>
        /// Copies each berval into a managed byte array and skips zero-length values, so the result
        /// can be shorter than the server's list. Values of length 4, 0 and 6 give two arrays. The
        /// native value array is freed in finally, also when a copy throws.
        /// </summary>
        private IReadOnlyList<byte[]> ReadValuesFromCurrentAttribute(IntPtr valuesPtr)
        {
            try
            {
                uint numValues = Wldap32Externals.ldap_count_values_len(valuesPtr);
                List<byte[]> values = new List<byte[]>((int)numValues);

                // The native list is an array of pointers to LDAP_BERVAL structures, read by index
                // up to the count that ldap_count_values_len reported.
                for (int i = 0; i < numValues; ++i)
                {
                    IntPtr structPtr = Marshal.ReadIntPtr(valuesPtr, IntPtr.Size * i);
                    Wldap32Types.LDAP_BERVAL value = (Wldap32Types.LDAP_BERVAL)Marshal.PtrToStructure(structPtr, typeof(Wldap32Types.LDAP_BERVAL));

                    // Filter empty values
                    if (value.bv_len != 0)
                    {
                        byte[] resizedBuffer = new byte[value.bv_len];
                        Marshal.Copy(value.bv_val, resizedBuffer, 0, resizedBuffer.Length);
                        values.Add(resizedBuffer);
                    }
                }

                return values;
            }
            finally
            {
                Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_value_free_len), () => Wldap32Externals.ldap_value_free_len(valuesPtr));
                if (!Wldap32Types.IsSuccess(returnCode))
                {
                    throw CreateLdapCallException(nameof(Wldap32Externals.ldap_value_free_len), returnCode);
                }
            }
        }

        /// <summary>
        /// Frees a search result message. Both callers call it from finally blocks, so an exception
        /// thrown here replaces any exception already in flight.
        /// </summary>
        private void FreeLdapMessage(IntPtr msg)
        {
            Wldap32Types.LdapRetCode returnCode = ConvertReturnCodeToEnum(nameof(Wldap32Externals.ldap_msgfree), () => Wldap32Externals.ldap_msgfree(msg));
            if (Wldap32Types.IsSuccess(returnCode)) return;
            throw CreateLdapCallException(nameof(Wldap32Externals.ldap_msgfree), returnCode);
        }

        #endregion

        /// <summary>
        /// Central wrapper for native calls. It runs func, and if the call throws it logs the
        /// exception and rethrows it as LdapLibraryCorruptionException naming the call. The
        /// attribute lets the catch see access violations from native code on .NET Framework.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private Wldap32Types.LdapRetCode ConvertReturnCodeToEnum(string ldapCallName, Func<uint> func)
        {
            uint returnCode;
            try
            {
                returnCode = func();
            }
            catch (Exception ex)
            {
                logger.Critical(LogEventCategory.LDAP, LogEventFunctionalArea.ErrorHandling, ex, $"LDAP API exception thrown while calling {ldapCallName}: {ex.Message}");
                throw new LdapLibraryCorruptionException(ldapCallName, ex);
            }
            // Codes outside the enum are refused with ArgumentOutOfRangeException instead of being
            // cast, so callers only ever compare defined values.
            if (!Enum.IsDefined(typeof(Wldap32Types.LdapRetCode), returnCode)) throw new ArgumentOutOfRangeException("code", returnCode, "LDAP return code does not exist in enumeration.");
            return (Wldap32Types.LdapRetCode)returnCode;
        }

        /// <summary>
        /// Outcome of one page fetch. It is produced only by NextPageInSearch and consumed by the
        /// switch in PerformPagedSearch.
        /// </summary>
        private enum PageSearchState
        {
            MoreDataAvailable = 0,
            EndOfResults = 1,
            Timeout = 2
        }
    }
}
