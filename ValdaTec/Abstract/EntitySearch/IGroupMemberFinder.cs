using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.EntitySearch;

namespace ValdaTec.Abstract.EntitySearch
{
    /// <summary>
    /// Indexes count from 1, as in the container finder, so the first monitored group reports 1.
    /// domain and username are passed separately.
    /// </summary>
    public interface IGroupMemberFinder
    {
        /// <summary>
        ///     Given a username, confirms whether the user was a member of one of the monitored groups specified in the settings
        ///     object. Since multiple domains are available, returns a
        ///     one-indexed positive number detailing which monitored group index user is a member of.
        /// </summary>
        /// <param name="domain"></param>
        /// <param name="username"></param>
        /// <param name="policy"></param>
        MemberInLogicalGroupResult IsUserMemberOfAnyGroup(string domain, string username,
            SelmeRioSharedSettingsV5.MonitoringPolicy policy);
    }
}
