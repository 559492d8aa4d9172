// Stand-in for System.DirectoryServices.AccountManagement.PrincipalCollection: the members of a group; members added
// are written to the group's member attribute when the group is saved.
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public class PrincipalCollection
    {
        private readonly List<string> added = new List<string>();

        internal PrincipalCollection()
        {
        }

        internal IReadOnlyList<string> Added => added;

        public void Add(Principal principal)
        {
            if (principal == null) throw new ArgumentNullException(nameof(principal));
            if (principal.DistinguishedName == null)
            {
                throw new InvalidOperationException("Only principals that are saved in the directory can be added as members.");
            }

            if (!added.Contains(principal.DistinguishedName, StringComparer.OrdinalIgnoreCase))
            {
                added.Add(principal.DistinguishedName);
            }
        }

        internal void Clear() => added.Clear();
    }
}
