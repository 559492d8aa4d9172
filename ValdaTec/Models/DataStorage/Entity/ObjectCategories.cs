namespace ValdaTec.Models.DataStorage.Entity
{
    /// <summary>
    /// objectCategory values of the AD objects searched for.
    /// </summary>
    public static class ObjectCategories
    {
        public const string Person = "person";
        public const string Group = "group";
        public const string Container = "container";
        public const string OrganizationalUnit = "organizationalUnit";
    }
}
