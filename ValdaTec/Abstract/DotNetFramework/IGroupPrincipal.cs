/*
 * Mirrors a System.DirectoryServices.AccountManagement group: settable scope, security flag, names
 * and description, a read-only SID and DN, and Save to persist changes.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IGroupPrincipal : IDisposable
    {
        GroupScope? GroupScope { get; set; }
        bool? IsSecurityGroup { get; set; }
        string SamAccountName { get; set; }
        string DisplayName { get; set; }
        string Description { get; set; }
        SecurityIdentifier Sid { get; }
        string DistinguishedName { get; }
        void Save();
    }
}
