using System;
using ValdaTec.PInvoke.Wldap32;

namespace ValdaTec.Exceptions.Ldap
{
    /// <summary>
    /// A call into the LDAP API returned an error code.
    /// </summary>
    public class LdapCallException : Exception
    {
        public LdapCallException(
            string ldapCallName,
            Wldap32Types.LdapRetCode ldapRetCode,
            string ldapErrorMessage,
            uint win32ErrorCode,
            string win32ErrorMessage)
            : this(null, ldapCallName, ldapRetCode, ldapErrorMessage, win32ErrorCode, win32ErrorMessage)
        {
        }

        public LdapCallException(
            string message,
            string ldapCallName,
            Wldap32Types.LdapRetCode ldapRetCode,
            string ldapErrorMessage,
            uint win32ErrorCode,
            string win32ErrorMessage)
            : base(FormatMessage(message, ldapCallName, ldapRetCode, ldapErrorMessage, win32ErrorCode, win32ErrorMessage))
        {
            LdapCallName = ldapCallName;
            LdapRetCode = ldapRetCode;
            LdapErrorMessage = ldapErrorMessage;
            Win32ErrorCode = win32ErrorCode;
            Win32ErrorMessage = win32ErrorMessage;
        }

        /// <summary>
        /// The name of the LDAP API function that failed.
        /// </summary>
        public string LdapCallName { get; }

        public Wldap32Types.LdapRetCode LdapRetCode { get; }

        public string LdapErrorMessage { get; }

        public uint Win32ErrorCode { get; }

        public string Win32ErrorMessage { get; }

        /// <summary>
        /// True when the error is transient (server busy, unavailable or unreachable, or a time limit was hit), so the
        /// operation may succeed when it is repeated.
        /// </summary>
        public bool IsRetryableProblem
        {
            get
            {
                switch (LdapRetCode)
                {
                    case Wldap32Types.LdapRetCode.LDAP_TIMELIMIT_EXCEEDED:
                    case Wldap32Types.LdapRetCode.LDAP_ADMIN_LIMIT_EXCEEDED:
                    case Wldap32Types.LdapRetCode.LDAP_BUSY:
                    case Wldap32Types.LdapRetCode.LDAP_UNAVAILABLE:
                    case Wldap32Types.LdapRetCode.LDAP_SERVER_DOWN:
                    case Wldap32Types.LdapRetCode.LDAP_TIMEOUT:
                    case Wldap32Types.LdapRetCode.LDAP_CONNECT_ERROR:
                        return true;
                    default:
                        return false;
                }
            }
        }

        private static string FormatMessage(string message, string ldapCallName, Wldap32Types.LdapRetCode ldapRetCode, string ldapErrorMessage, uint win32ErrorCode, string win32ErrorMessage)
        {
            string details = $"{ldapCallName} returned {ldapRetCode} (0x{(uint)ldapRetCode:X2}): {ldapErrorMessage} [Win32 error {win32ErrorCode}: {win32ErrorMessage}]";
            return string.IsNullOrWhiteSpace(message) ? details : message + " - " + details;
        }
    }
}
