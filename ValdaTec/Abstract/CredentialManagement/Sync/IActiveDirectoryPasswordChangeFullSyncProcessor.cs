/*
 * Takes only a read-only list of server infos and a cancellation token; no per-user credentials
 * are passed in.
 */
using System.Collections.Generic;
using System.Threading;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ValdaTec.Abstract.CredentialManagement.Sync
{
    // Resyncs all the users
    public interface IActiveDirectoryPasswordChangeFullSyncProcessor
    {
        void ProcessFull(IReadOnlyList<GarsaviaAdServerInfo> otherServersInfo, CancellationToken cancelToken);
    }
}
