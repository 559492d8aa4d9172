namespace ValdaTec
{
    /// <summary>
    /// Network ports of the directory services the product talks to.
    /// </summary>
    public static class NetworkConstants
    {
        /// <summary>LDAP port of a domain controller.</summary>
        public const int LdapPort = 389;
    }
}
