/*
 * Declares a native-style LDAP session: an InitSession overload returns an IntPtr handle, which
 * Connect, Bind, ModifyRdn and Unbind then take. Failed calls are read back through GetLastError
 * and GetErrorMessage.
 */
using System;
using System.Collections.Generic;

namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    public interface ILdapApiProvider
    {
        bool RenameObjectInDiscreteSession(string ldapPath, string newRdn);
        IntPtr InitSession();
        IntPtr InitSession(string host);
        IntPtr InitSession(IEnumerable<string> hosts);
        bool Connect(IntPtr session);
        bool Connect(IntPtr session, int timeoutSecs);
        bool Bind(IntPtr session);
        bool ModifyRdn(IntPtr session, string ldapPath, string newRdn);
        bool Unbind(IntPtr session);
        uint GetLastError();
        string GetErrorMessage(uint ldapError);
    }
}
