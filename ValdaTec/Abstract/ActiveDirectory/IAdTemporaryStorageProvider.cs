/*
 * Declares allocation and release of temporary directory containers. A container is either at a DN
 * the caller names or created under a parent DN with a server id. AllocateContainer returns one DN
 * and AllocateContainers returns a list for count. Release can target one container, the children
 * of one creator server id, or all children.
 */
using System.Collections.Generic;

namespace ValdaTec.Abstract.ActiveDirectory
{
    public interface IAdTemporaryStorageProvider
    {
        void AllocateSpecifiedContainer(string dn);
        void ReleaseSpecifiedContainer(string dn);
        void ReleaseSpecifiedContainerChildren(string dn);

        string AllocateContainer(string parentDn, string serverId);
        IReadOnlyList<string> AllocateContainers(string parentDn, string serverId, int count);

        void ReleaseContainer(string dn);

        void ReleaseChildContainers(string parentDn, string creatorServerId);
        void ReleaseAllChildContainers(string parentDn);
    }
}
