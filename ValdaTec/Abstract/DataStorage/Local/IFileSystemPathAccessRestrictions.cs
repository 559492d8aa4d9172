/*
 * Adds one access rule to a DirectorySecurity object, either for an explicit identity or for a
 * well-known SID type.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace ValdaTec.Abstract.DataStorage.Local
{
    public interface IFileSystemPathAccessRestrictions
    {
        /// <summary>
        /// Takes an IdentityReference, so either an NTAccount or a SecurityIdentifier can be
        /// passed.
        /// </summary>
        void AddFileSystemControlEntryForIdentity(
            DirectorySecurity directorySecurity,
            IdentityReference identityReference,
            FileSystemRights rights,
            InheritanceFlags inheritanceFlags,
            PropagationFlags propagationFlags,
            AccessControlType accessControlType);

        /// <summary>
        /// Takes a WellKnownSidType instead of an identity reference.
        /// </summary>
        void AddFileSystemAccessControlEntryForWellKnownDomainQualifiedIdentity(
            DirectorySecurity directorySecurity,
            WellKnownSidType wellKnownSid,
            FileSystemRights rights,
            InheritanceFlags inheritanceFlags,
            PropagationFlags propagationFlags,
            AccessControlType accessControlType);
    }
}
