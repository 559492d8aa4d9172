/*
 * Finds a monitoring policy by Id, ignoring case under current-culture rules. It returns null when
 * nothing matches and throws when more than one policy matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValdaTec.Models.DataStorage.ActiveDirectory.Settings
{
    public static class EnumerableMonitoringPolicyExtensions
    {
        public static SelmeRioSharedSettingsV5.MonitoringPolicy PolicyById(this IEnumerable<SelmeRioSharedSettingsV5.MonitoringPolicy> enumerable, string policyId)
        {
            return enumerable.SingleOrDefault(x => string.Equals(x.Id, policyId, StringComparison.CurrentCultureIgnoreCase));
        }
    }

}
