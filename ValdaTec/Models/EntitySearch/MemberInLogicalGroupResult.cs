namespace ValdaTec.Models.EntitySearch
{
    /// <summary>
    /// Whether a user is a member of a monitored group, container or OU, and the native GUID of the one found.
    /// </summary>
    public class MemberInLogicalGroupResult
    {
        public bool Found { get; set; }

        public string NativeGuid { get; set; }
    }
}
