namespace ObveRio.Abstract
{
    public interface IDeletedEntityCleanup
    {
        void RemoveUserArtifacts(string nativeGuid, string accountName);
        bool WasUserDeleted(string nativeGuid);
        void RemoveGroupArtifacts(string nativeGuid, string displayName);
        bool WasGroupDeleted(string nativeGuid);
        void RemoveContainerOrOrganizationalUnitArtifacts(string nativeGuid, string displayName);
        bool WasContainerOrOrganizationalUnitDeleted(string nativeGuid);
    }
}
