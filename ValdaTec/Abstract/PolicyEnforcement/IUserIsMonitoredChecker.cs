/*
 * Decides whether a user falls under monitoring in the shared settings and hands back the matching
 * MonitoringPolicy through an out parameter. It can also resolve the effective policy for a domain
 * and username.
 */
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace ValdaTec.Abstract.PolicyEnforcement
{
    public interface IUserIsMonitoredChecker
    {
        bool IsUserMonitored(SelmeRioSharedSettings settings, string username,
            out SelmeRioSharedSettingsV5.MonitoringPolicy policy);

        SelmeRioSharedSettingsV5.MonitoringPolicy GetEffectiveUserPolicy(SelmeRioSharedSettings settings,
            string domain, string username);
    }
}
