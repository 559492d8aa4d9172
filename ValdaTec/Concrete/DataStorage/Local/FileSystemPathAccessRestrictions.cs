/*
 * Adds file system access rules to a DirectorySecurity object. One method builds a rule straight
 * from an identity and its rights. The other first turns a well-known SID type into a
 * domain-qualified SID, using the domain SID from the Active Directory provider, and then hands
 * that SID to the first method.
 */
namespace ValdaTec.Concrete.DataStorage.Local
{
    using System.Security.AccessControl;
    using System.Security.Principal;
    using ValdaTec.Abstract.ActiveDirectory;
    using ValdaTec.Abstract.DataStorage.Local;

    /// <inheritdoc />
    public class FileSystemPathAccessRestrictions : IFileSystemPathAccessRestrictions
    {
        /// <summary>
        /// Provides access to Active Directory data
        /// </summary>
        private readonly IAdDataAccessProvider adDataAccessProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileSystemPathAccessRestrictions"/> class.
        /// </summary>
        /// <param name="adDataAccessProvider">Provides access to Active Directory data</param>
        public FileSystemPathAccessRestrictions(IAdDataAccessProvider adDataAccessProvider)
        {
            this.adDataAccessProvider = adDataAccessProvider;
        }

        /// <inheritdoc />
        public void AddFileSystemControlEntryForIdentity(DirectorySecurity directorySecurity, IdentityReference identityReference, FileSystemRights rights, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType accessControlType)
        {
            var rule = new FileSystemAccessRule(identityReference, rights, inheritanceFlags, propagationFlags, accessControlType);
            // AddAccessRule changes only this in-memory DirectorySecurity; the rule takes effect
            // only once the object is applied to a directory.
            directorySecurity.AddAccessRule(rule);
        }

        /// <inheritdoc />
        public void AddFileSystemAccessControlEntryForWellKnownDomainQualifiedIdentity(DirectorySecurity directorySecurity, WellKnownSidType wellKnownSid, FileSystemRights rights, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType accessControlType)
        {
            // The domain SID is looked up on every call, so each call goes through the Active
            // Directory provider.
            var domainSid = this.adDataAccessProvider.GetDomainAttributes(null).DomainSid;
            // Domain-relative well-known SID types need the domain SID to form a complete
            // identifier.
            var domainQualifiedWellKnownSid = new SecurityIdentifier(wellKnownSid, domainSid);
            this.AddFileSystemControlEntryForIdentity(directorySecurity, domainQualifiedWellKnownSid, rights, inheritanceFlags, propagationFlags, accessControlType);
        }
    }
}
