using System;

namespace ValdaTec.Exceptions.Ldap
{
    /// <summary>
    /// A call into the LDAP library threw instead of returning an error code (e.g. an access violation), so the state
    /// of the library can no longer be trusted.
    /// </summary>
    public class LdapLibraryCorruptionException : Exception
    {
        public LdapLibraryCorruptionException(string ldapCallName, Exception innerException)
            : base($"The LDAP library failed while calling {ldapCallName}: {innerException?.Message}", innerException)
        {
            LdapCallName = ldapCallName;
        }

        /// <summary>
        /// The name of the LDAP API function that failed.
        /// </summary>
        public string LdapCallName { get; }
    }
}
