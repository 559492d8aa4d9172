/*
 * The user, container or organizational unit, and group lookups each return an EntityLookUpResult
 * and have a matching bool existence check.
 */
using ValdaTec.Models.EntitySearch;

namespace ValdaTec.Abstract.EntitySearch
{
    public interface IEntityFinder
    {
        EntityLookUpResult LookupUser(string domain,
            string identity,
            bool includeResultantPso = false);

        /// <summary>
        /// Omits the domain; includeResultantPso defaults to false in both user lookups.
        /// </summary>
        EntityLookUpResult LookupUser(string identity,
            bool includeResultantPso = false);

        bool DoesUserExist(string identity);

        EntityLookUpResult LookupContainerOrOrganizationalUnit(string identity);
        bool DoesContainerOrOrganizationalUnitExist(string identity);

        EntityLookUpResult LookupGroup(string identity);
        bool DoesGroupExist(string identity);
    }
}
