using System.Collections.Generic;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.EntitySearch;

namespace ValdaTec.Abstract.EntitySearch
{
    public interface IGroupExpander
    {
        /// <summary>
        /// Adds the group, container or OU at <paramref name="targetDn" /> and everything nested in it to
        /// <paramref name="uniqueContainers" />, recording the nesting under <paramref name="parent" />.
        /// </summary>
        void ExpandGroup(string targetDn, HashSet<AdGroupSearchData> uniqueContainers, ContainerTreeNode parent,
            IManualResetEvent cancelEvent);

        /// <summary>
        /// Gets the RID of the group at <paramref name="targetDn" />, or 0 if the object is no group.
        /// </summary>
        int GetGroupRid(string targetDn);
    }
}
