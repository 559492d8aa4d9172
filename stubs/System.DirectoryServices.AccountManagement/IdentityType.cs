// Stand-in for System.DirectoryServices.AccountManagement.IdentityType (values as in .NET Framework).
namespace System.DirectoryServices.AccountManagement
{
    /// <summary>How the identity value given to FindByIdentity is read.</summary>
    public enum IdentityType
    {
        SamAccountName = 0,
        Name = 1,
        UserPrincipalName = 2,
        DistinguishedName = 3,
        Sid = 4,
        Guid = 5
    }
}
