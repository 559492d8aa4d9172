/*
 * Logical operators joining LDAP filter expressions; NotSet is the default.
 */
namespace ValdaTec.Models.Ldap.Filters
{
    public enum LdapFilterExpressionOperator
    {
        NotSet = 0,
        And,
        Or
    }
}
