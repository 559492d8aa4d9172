/*
 * Declares an LDAP filter component whose text form comes from its ToString.
 */
namespace ValdaTec
{
    public interface ILdapFilterComponent
    {
        string ToString();
    }
}
