namespace ValdaTec.Models.EntitySearch
{
    /// <summary>
    /// Kind of directory object found by a search.
    /// </summary>
    public enum ObjectKind
    {
        Unknown = 0,
        User = 1,
        Group = 2,
        Container = 3,
        OrganizationalUnit = 4,
        Other = 5
    }
}
