namespace ValdaTec.Models.Ldap
{
    /// <summary>
    /// LDAP display names of Active Directory attributes.
    /// </summary>
    public static class LdapAttributeNames
    {
        public const string SamAccountName = "sAMAccountName";
    }
}
