// Stand-in for System.DirectoryServices.AccountManagement.GroupScope (values as in .NET Framework).
namespace System.DirectoryServices.AccountManagement
{
    /// <summary>Scope of a group (the scope bits of AD's groupType).</summary>
    public enum GroupScope
    {
        Local = 0,
        Global = 1,
        Universal = 2
    }
}
