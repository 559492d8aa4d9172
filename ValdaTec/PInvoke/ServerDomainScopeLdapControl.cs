namespace ValdaTec.PInvoke
{
    /// <summary>
    /// LDAP_SERVER_DOMAIN_SCOPE_OID: tells the server not to generate referrals to other domains.
    /// </summary>
    public class ServerDomainScopeLdapControl : LdapControl
    {
        public const string ControlOid = "1.2.840.113556.1.4.1339";

        public ServerDomainScopeLdapControl()
            : base(ControlOid, false)
        {
        }
    }
}
