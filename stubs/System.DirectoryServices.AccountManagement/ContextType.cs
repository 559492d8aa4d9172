// Stand-in for System.DirectoryServices.AccountManagement.ContextType (values as in .NET Framework).
namespace System.DirectoryServices.AccountManagement
{
    /// <summary>The store a <see cref="PrincipalContext" /> works on.</summary>
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }
}
