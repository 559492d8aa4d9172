/*
 * Runs one credential synchronization pass as four steps in a fixed order: clean orphaned cache
 * entries, ingest full data, ingest deltas, then resync other servers. Every step receives the
 * same cancellation token. The token is checked after each of the first three steps, so a
 * cancelled pass stops before it starts the next one.
 */
using System.Threading;
using Abstract = ObveRio.Abstract;

namespace ObveRio.Concrete
{
    public class CredentialSynchronizationProvider : Abstract.ICredentialSynchronizationProvider
    {
        private readonly Abstract.IOrphanedCredentialCacheEntryCleaner   cacheEntryCleaner;
        private readonly Abstract.IPasswordChangeDeltaIngester           deltaIngester;
        private readonly Abstract.IPasswordChangeFullDataIngester        fullDataIngester;
        private readonly Abstract.IServerResyncProcessor                 resyncProcessor;

        public CredentialSynchronizationProvider(
                    Abstract.IOrphanedCredentialCacheEntryCleaner  cacheEntryCleaner,
                    Abstract.IPasswordChangeDeltaIngester          deltaIngester,
                    Abstract.IPasswordChangeFullDataIngester       fullDataIngester,
                    Abstract.IServerResyncProcessor                resyncProcessor)
        {
            this.cacheEntryCleaner = cacheEntryCleaner;
            this.deltaIngester     = deltaIngester;
            this.fullDataIngester  = fullDataIngester;
            this.resyncProcessor   = resyncProcessor;
        }

        /// <summary>
        /// A step that is already running handles the token on its own terms; no check follows the
        /// final resync, so once that step returns the pass is over.
        /// </summary>
        public void Execute(CancellationToken cancelToken)
        {
            cacheEntryCleaner.Execute(cancelToken);
            if (cancelToken.IsCancellationRequested) return;

            fullDataIngester.IngestFullData(cancelToken);
            if (cancelToken.IsCancellationRequested) return;

            deltaIngester.IngestDeltas(cancelToken);
            if (cancelToken.IsCancellationRequested) return;

            resyncProcessor.ResyncOtherServers(cancelToken);
        }
    }
}
