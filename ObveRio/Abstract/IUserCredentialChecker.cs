/*
 * Contract for a credential checker that decides from shared settings whether to continue and runs
 * a cancellable check over everything.
 */
using System.Threading;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using global::ObveRio.Models;

namespace ObveRio.Abstract
{
    public interface IUserCredentialChecker
    {
        bool ShouldContinue(SelmeRioSharedSettings sharedSettings);
        /// <summary>
        /// Caller supplies the cancellation token, the state data and the access issue reporter.
        /// </summary>
        void CheckAll(CancellationToken cancelToken, UserCredentialCheckerStateData volatileState, IAdAccessIssueStatusReporter ldapObjectSkipper);
    }
}
