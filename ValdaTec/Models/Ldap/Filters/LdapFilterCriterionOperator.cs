/*
 * Comparison operators for a single LDAP filter criterion; NotSet is the zero default.
 */
namespace ValdaTec.Models.Ldap.Filters
{
    public enum LdapFilterCriterionOperator
    {
        NotSet = 0,
        StartsWith,
        EndsWith,
        Contains,
        LessThan,
        LessThanOrEqual,
        Equal,
        NotEqual,
        GreaterThanOrEqual,
        GreaterThan,
        Bitwise,
        EqualTo = Equal,
        /// <summary>
        /// Not lies well outside the 0 to 10 range used by the other members, so its value never
        /// collides with theirs.
        /// </summary>
        Not = 0x100
    }
}
