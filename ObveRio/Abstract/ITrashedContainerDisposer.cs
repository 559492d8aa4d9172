using System.Threading;
using ValdaTec.Models.Ldap;

namespace ObveRio.Abstract
{
    public interface ITrashedContainerDisposer
    {
        void DeleteTrashContainers(DistinguishedName searchDistinguishedName, CancellationToken cancelToken);
    }
}
