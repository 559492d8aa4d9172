/*
 * Decides whether a user's distinguished name falls under one of the containers or OUs listed in a
 * monitoring policy, and reports the native GUID of the matching container. Each configured
 * container is resolved to a lowercase DN without a protocol prefix, and entries that resolve to
 * blank are dropped. The policy flag chooses the test. One mode compares only the user's direct
 * parent, and the other accepts any container DN that ends the user's DN.
 */
using System;
using System.Linq;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.EntitySearch;

namespace ValdaTec.Concrete.EntitySearch
{
  public class ContainerMemberFinder : IContainerMemberFinder
  {
    private readonly IActiveDirectoryServices activeDirectoryServices;
    public ContainerMemberFinder(IActiveDirectoryServices activeDirectoryServices)
    {
      this.activeDirectoryServices = activeDirectoryServices;
    }
    public MemberInLogicalGroupResult IsUserMemberOfAnyContainer(string userDn, SelmeRioSharedSettingsV5.MonitoringPolicy policy)
    {
      // Non-recursive mode: only an exact, case-normalised match between the parent DN and a
      // configured DN counts, so a user in a child OU of a monitored OU is not found.
      if (policy.MonitoredUsers.DisableRecursiveChecks)
      {
        var parentDn = activeDirectoryServices.GetParentDn(userDn.EnsureNoProtocolPrefix());
        if (!string.IsNullOrWhiteSpace(parentDn))
        {
          var containerOuDns = policy.MonitoredUsers.ContainersOUs.Select(x => activeDirectoryServices.GetDn(x.NativeGuid).EnsureNoProtocolPrefix().ToLower()).Where(x => !string.IsNullOrWhiteSpace(x));
          if (containerOuDns.Contains(parentDn.ToLower()))
          {
            var nativeGuid = activeDirectoryServices.GetNativeGuid(parentDn);
            if (!string.IsNullOrWhiteSpace(nativeGuid))
            {
              return new MemberInLogicalGroupResult()
              {
                Found = true,
                NativeGuid = nativeGuid
              };
            }
          }
        }
      }
      else
      {
        var cleanUserDn = userDn.EnsureNoProtocolPrefix();
        var userDnLength = cleanUserDn.Length;
        // The query is lazy, so each configured GUID is resolved through the directory service
        // only as FirstOrDefault reaches it.
        var containerOuDns = policy.MonitoredUsers.ContainersOUs.Select(x => activeDirectoryServices.GetDn(x.NativeGuid).EnsureNoProtocolPrefix().ToLower()).Where(x => !string.IsNullOrWhiteSpace(x));
        // Suffix test, case-insensitive. For example, "CN=Ann,OU=Sales,DC=x" ends with
        // "ou=sales,dc=x", so it matches. The length filter excludes a DN equal to the user's own,
        // and the first match in policy order wins.
        var monitoredDn = containerOuDns.Where(x => userDnLength > x.Length).FirstOrDefault(x => cleanUserDn.EndsWith(x, StringComparison.CurrentCultureIgnoreCase));
        if (!string.IsNullOrWhiteSpace(monitoredDn))
        {
          var nativeGuid = activeDirectoryServices.GetNativeGuid(monitoredDn);
          if (!string.IsNullOrWhiteSpace(nativeGuid))
          {
            return new MemberInLogicalGroupResult()
            {
              Found = true,
              NativeGuid = nativeGuid
            };
          }
        }
      }
      // Reached when nothing matched or the matched DN gave no GUID, and returns a result with no
      // fields set.
      return new MemberInLogicalGroupResult();
    }
  }
}
