using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace SolraLio.Abstract
{
    /// <summary>
    /// Maps the users, groups, containers/OUs and policy memberships of the domain to an anonymised JSON map file.
    /// </summary>
    public interface IOrgMapBuilder
    {
        void Build(SelmeRioSharedSettings settings);
    }
}
