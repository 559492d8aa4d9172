namespace ValdaTec.Models.Ldap
{
    /// <summary>
    /// The kind of value an LDAP attribute holds, derived from its schema syntax.
    /// </summary>
    public enum LdapAttributeValueKind
    {
        Unknown = 0,
        String,
        Int32,
        Int64,
        Boolean,
        DateTime,
        Sid,
        Guid,
        ByteArray,

        /// <summary>
        /// A numeric value; same as <see cref="Int32" />.
        /// </summary>
        Number = Int32
    }
}
