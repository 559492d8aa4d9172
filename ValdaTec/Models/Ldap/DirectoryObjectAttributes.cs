namespace ValdaTec.Models.Ldap
{
    /// <summary>
    /// LDAP display names of the directory object attributes read when resolving a user's effective policy.
    /// </summary>
    public static class DirectoryObjectAttributes
    {
        public const string ObjectClass = "objectClass";
        public const string ObjectGuid = "objectGUID";
        public const string ObjectSid = "objectSid";
        public const string MemberOf = "memberOf";
        public const string PrimaryGroupId = "primaryGroupID";
    }
}
