/*
 * Declares a disposable LDAP session. It exposes get-only identity, timeout, page-size,
 * preferred-host and referral settings, a native handle as nint, and a call that returns the
 * connected domain controller's host name.
 */
using ValdaTec.Models.Ldap;
using System;
using System.Collections.Generic;

namespace ValdaTec.Abstract.ActiveDirectory
{
    public interface IAdDataAccessSession : IDisposable
    {
        string SessionId { get; }

        string DomainName { get; }
        string Username { get; }

        TimeSpan ConnectTimeout { get; }
        TimeSpan SearchTimeout { get; }
        uint SearchPageSize { get; }

        IReadOnlyList<string> PreferredHosts { get; }

        nint SessionHandle { get; }
        LdapReferralHandlingMode LdapReferralMode { get; }

        string GetConnectedDcHostName();
    }
}
