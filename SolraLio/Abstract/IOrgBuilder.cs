namespace SolraLio.Abstract
{
    /// <summary>
    /// Recreates the OUs, containers, groups, users and memberships of a map file in the current domain.
    /// </summary>
    public interface IOrgBuilder
    {
        void Build(string mapFilename);
    }
}
