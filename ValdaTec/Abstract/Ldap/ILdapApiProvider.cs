/*
 * Declares a handle-based LDAP client contract: InitSession yields a native session handle (nint)
 * from one host or a list of hosts, with or without a port, and every connection, bind, option,
 * write and search member then takes that handle as its first argument. Errors are read through a
 * separate chain that takes no session: GetLastLdapError yields an LdapRetCode, which
 * GetLdapErrorMessage turns into text, or which MapLdapErrorToWin32Error turns into a Win32 code
 * for GetWin32ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using ValdaTec.Models.Ldap;
using ValdaTec.PInvoke.NetApi32;
using ValdaTec.PInvoke.Wldap32;

namespace ValdaTec.Abstract.Ldap
{
	public interface ILdapApiProvider
	{
		/// <summary>
		/// Referral handling is set on the provider as a whole rather than per session, since this
		/// property takes no handle.
		/// </summary>
		LdapReferralHandlingMode ReferralHandling { get; set; }

		/// <summary>
		/// The four InitSession overloads cover a single host or several hosts, each with or
		/// without an explicit port.
		/// </summary>
		nint InitSession(string host);
		nint InitSession(string host, uint port);
		nint InitSession(IEnumerable<string> hosts);
		nint InitSession(IEnumerable<string> hosts, uint port);

		bool GetAutoReconnect(nint session);
		void SetAutoReconnect(nint session, bool enabled);

		bool GetUseEncryption(nint session);
		void SetUseEncryption(nint session, bool enabled);

		void SetDsGetDcNameFlags(nint session, DSGETDCNAME_FLAGS flags);

		DSGETDCNAME_FLAGS GetDsGetDcNameFlags(nint session);

		string GetConnectedDcHost(nint session);

		void Connect(nint session, TimeSpan connectTimeout);

		LdapProtocolVersion GetLdapProtocolVersion(nint session);
		void SetLdapProtocolVersion(nint session, LdapProtocolVersion version);

		void BindNegotiate(nint session);

		void BindSimple(nint session, string identity, string password);

		void Unbind(nint session);

		void AddObject(nint session, string dn, IEnumerable<LdapDirectoryObjectAttribute> attributes);

		void ModifyObject(nint session, string dn, IEnumerable<LdapDirectoryObjectAttribute> attributes);

		void DeleteObject(nint session, string dn, bool recursive, uint searchPageSize, TimeSpan searchTimeout);

		string MoveOrRename(nint session, string currentDn, string newRdn, string newParentDn);

		LdapDirectorySchemaEntryCollection ReadSchemaPartition(nint session, string schemaDn, uint pageSize, TimeSpan searchTimeout, System.Threading.CancellationToken cancelToken);

		/// <summary>
		/// Search hands back the whole result as one read-only list, while any search statistics
		/// reach the caller only through statsReturnedAction as a dictionary keyed by string;
		/// treatNoSuchObjectAsInsufficientRightsFunc is a callback rather than a fixed flag, so the
		/// caller decides at call time.
		/// </summary>
		IReadOnlyList<LdapDirectoryObject> Search(nint session, string searchBase, SearchScope scope, string filter, TimeSpan searchTimeout, IEnumerable<string> requiredAttributes, bool wantStats, Func<bool> treatNoSuchObjectAsInsufficientRightsFunc, Action<Dictionary<string, LdapSearchStatsProperty>> statsReturnedAction, System.Threading.CancellationToken cancelToken);

		/// <summary>
		/// PagedSearch has no return value, so found objects reach the caller only through
		/// recordFoundAction, one LdapDirectoryObject per call, with pageSize passed alongside the
		/// search timeout.
		/// </summary>
		void PagedSearch(nint session, string searchBase, SearchScope scope, string filter, uint pageSize, TimeSpan searchTimeout, IEnumerable<string> requiredAttributes, bool wantStats, Action<Dictionary<string, LdapSearchStatsProperty>> statsReturnedAction, Action<LdapDirectoryObject> recordFoundAction, System.Threading.CancellationToken cancelToken);

		Wldap32Types.LdapRetCode GetLastLdapError();

		string GetLdapErrorMessage(Wldap32Types.LdapRetCode ldapError);

		uint MapLdapErrorToWin32Error(Wldap32Types.LdapRetCode retCode);

		/// <summary>
		///   Returns a message that corresponds to a particular Win32 error code.
		/// </summary>
		/// <param name="errorCode">
		///   A <b>Win32</b> error code.
		/// </param>
		/// <returns>
		///   A string that corresponds to the specified Win32 error code.
		/// </returns>
		string GetWin32ErrorMessage(uint errorCode);

		void EnableReferralLogging(nint session);

		void DisableReferralLogging(nint session);
	}
}
