namespace ValdaTec.Models.Ldap
{
    public enum LdapProtocolVersion
    {
        LdapVersion1,
        LdapVersion2,
        LdapVersion3,

        /// <summary>
        /// A version later than LDAP v3.
        /// </summary>
        LdapVersionNext
    }
}
