/*
 * Walks every stored user credential record on a background task and asks the credential storage
 * to repair each one from an old account key to a new one. RebuildCredentialCache hands the work
 * to the injected task factory and returns that task. The private worker gets a status reporter
 * from the factory on each run, opens it, and closes it in a finally block, so End runs after a
 * cancellation or an exception too.
 */
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.ActiveDirectory;
using System;
using System.Linq;
using System.Threading;

namespace ObveRio.Concrete
{
    public class CredentialCacheRebuilder : Abstract.ICredentialCacheRebuilder
    {
        private readonly ITaskFactory taskFactory;
        private readonly ISecureUserCredentialStorage userCredentialStorage;
        private readonly Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory;

        public CredentialCacheRebuilder(ITaskFactory taskFactory, ISecureUserCredentialStorage userCredentialStorage, Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory)
        {
            this.taskFactory = taskFactory;
            this.userCredentialStorage = userCredentialStorage;
            this.adAccessIssueStatusReporterFactory = adAccessIssueStatusReporterFactory;
        }

        public ITask RebuildCredentialCache(string oldAccountKey, string newAccountKey, CancellationToken cancellationToken)
        {
            return taskFactory.Run(() => RebuildCredentialCacheInternal(oldAccountKey, newAccountKey, cancellationToken));
        }

        private void RebuildCredentialCacheInternal(string oldAccountKey, string newAccountKey, CancellationToken cancellationToken)
        {
            // The reporter is fetched once per run, and the same instance goes to every repair
            // call, so all of them fall inside one Begin/End session.
            IAdAccessIssueStatusReporter ldapObjectSkipper = adAccessIssueStatusReporterFactory();
            ldapObjectSkipper.Begin(AdAccessSource.Unspecified);
            try
            {
                // ToList reads the whole set of records before the first repair runs, so the loop
                // works from that fixed list.
                var allUserSids = userCredentialStorage.ListAllUserRecords().ToList();

                foreach (var sid in allUserSids)
                {
                    // Cancellation is checked only between records, so a repair that has already
                    // started runs to its end.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // Returning here still runs the finally block, and every record after this
                        // point is left unrepaired.
                        return;
                    }

                    userCredentialStorage.RepairCredentialIfNeeded(oldAccountKey, newAccountKey, sid, ldapObjectSkipper);
                }
            }
            finally
            {
                ldapObjectSkipper.End();
            }
        }
    }
}
