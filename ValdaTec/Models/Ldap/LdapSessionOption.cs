namespace ValdaTec.Models.Ldap
{
    /// <summary>
    /// Boolean options of an LDAP session.
    /// </summary>
    public enum LdapSessionOption
    {
        UseEncryption,
        AutoReconnect
    }
}
