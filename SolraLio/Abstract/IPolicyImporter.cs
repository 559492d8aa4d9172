namespace SolraLio.Abstract
{
    /// <summary>
    /// Creates or modifies monitoring policies and their monitored users, groups and OUs from a YAML file.
    /// </summary>
    public interface IPolicyImporter
    {
        void ImportPolicies(string filename);
    }
}
