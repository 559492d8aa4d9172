namespace ValdaTec.Models.EntitySearch
{
    /// <summary>
    /// A group, container or OU to check user membership against: its distinguished name and, for a group, its RID.
    /// </summary>
    public class AdGroupSearchData
    {
        public AdGroupSearchData(string distinguishedName, int rid)
        {
            DistinguishedName = distinguishedName;
            Rid = rid;
        }

        public string DistinguishedName { get; }

        /// <summary>
        /// Relative identifier of the group (0 for containers and OUs).
        /// </summary>
        public int Rid { get; }
    }
}
