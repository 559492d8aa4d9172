/*
 * Contract for checking whether a user was deleted and removing that user's artifacts.
 */
namespace ObveRio.Abstract
{
    public interface IDeletedUserCleanup
    {
        void RemoveUserArtifacts(string nativeGuid, string accountName);
        bool WasUserDeleted(string nativeGuid);
    }
}
