/*
 * Declares a contract that turns one LDAP directory object into an ActiveDirectoryUserCredentials
 * value.
 */
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Abstract.CredentialManagement.Sync
{
    public interface IActiveDirectoryPasswordChangeDeltaReader
    {
        ActiveDirectoryUserCredentials ReadDeltaNode(LdapDirectoryObject deltaRecord);
    }
}
