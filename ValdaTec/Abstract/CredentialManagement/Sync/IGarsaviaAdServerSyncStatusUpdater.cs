/*
 * Declares two parameterless notifications about sync status, neither with a result.
 */
namespace ValdaTec.Abstract.CredentialManagement.Sync
{
    public interface IGarsaviaAdServerSyncStatusUpdater
    {
        void UpdateLastSeen();
        void ResyncCompleted();
    }
}
