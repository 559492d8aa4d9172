using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.EntitySearch;

namespace ValdaTec.Abstract.EntitySearch
{
    /// <summary>
    /// Results are one-indexed. A match in the policy's first container reports 1, and a match in
    /// the third reports 3.
    /// </summary>
    public interface IContainerMemberFinder
    {
        /// <summary>
        ///     Returns whether a user's DN is found in any containers associated with the watch policy. Returns a
        ///     one-indexed positive number on whether the userDn is found within a container.
        /// </summary>
        /// <param name="userDn"></param>
        /// <param name="policy"></param>
        /// <returns></returns>
        MemberInLogicalGroupResult IsUserMemberOfAnyContainer(string userDn,
            SelmeRioSharedSettingsV5.MonitoringPolicy policy);
    }
}
