/*
 * Declares a single-method contract that takes one user's credentials, a read-only list of other
 * server infos and a cancellation token, and returns nothing.
 */
using System.Collections.Generic;
using System.Threading;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ValdaTec.Abstract.CredentialManagement.Sync
{
    // Consumes the deltas in response to a sync
    public interface IActiveDirectoryPasswordChangeDeltaProcessor
    {
        void ProcessDeltas(ActiveDirectoryUserCredentials credentials,
            IReadOnlyList<GarsaviaAdServerInfo> otherServersInfo,
            CancellationToken cancelToken);
    }
}
