/*
 * Declares a lookup of one LdapDirectorySchemaEntry by an attribute's LDAP name.
 */
using ValdaTec.Models.Ldap;

namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    public interface IAdSchemaProvider
    {
        LdapDirectorySchemaEntry GetSchemaEntry(string attributeLdapName);
    }
}
