using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.InternalLibraries.Diffing;
using Newtonsoft.Json;

namespace ValdaTec.Models.DataStorage.ActiveDirectory.Settings
{
    /// <summary>
    /// Shared (domain-wide) settings at the current schema. The current schema is version 5: this class has the
    /// shape of <see cref="SelmeRioSharedSettingsV5"/> and adds the accessors the product works with.
    /// </summary>
    public class SelmeRioSharedSettings : SelmeRioSharedSettingsV5
    {
        /// <summary>
        /// Whether the subscription plan allows more than the default monitoring policy. Set from the account status.
        /// </summary>
        public static bool MultipleMonitoringPoliciesEnabled { get; set; }

        /// <summary>
        /// Every monitoring policy as stored, including disabled ones.
        /// </summary>
        [JsonIgnore]
        public IReadOnlyList<MonitoringPolicy> RawMonitoringPolicies => MonitoringPoliciesControl?.Policies ?? new MonitoringPolicy[0];

        /// <summary>
        /// The policies in force: not disabled, and only the default one unless the plan allows several.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<MonitoringPolicy> EnabledMonitoringPolicies =>
            RawMonitoringPolicies.Where(x => x != null && !x.Disabled && (x.IsDefault || MultipleMonitoringPoliciesEnabled));

        [JsonIgnore]
        public MonitoringPolicy DefaultMonitoringPolicy => RawMonitoringPolicies.FirstOrDefault(x => x != null && x.IsDefault);

        public bool IsMachineTheCurrentDelegate(string machineId)
        {
            return !string.IsNullOrWhiteSpace(machineId)
                   && string.Equals(General?.DelegateServerMachineId, machineId, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Matches monitoring policies by id when two settings are compared.
        /// </summary>
        public class MonitoringPolicyComparer : IIdentifierEqualityComparer
        {
            public new bool Equals(object x, object y)
            {
                if (ReferenceEquals(x, y)) return true;
                var a = x as MonitoringPolicy;
                var b = y as MonitoringPolicy;
                if (a == null || b == null) return false;
                return string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(object obj)
            {
                var policy = obj as MonitoringPolicy;
                return policy?.Id == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(policy.Id);
            }

            public Tuple<string, string> GetIdentifierData(object existing)
            {
                var policy = existing as MonitoringPolicy;
                return Tuple.Create(policy?.Id, policy?.Name);
            }
        }

        /// <summary>
        /// Matches monitored AD entities by native GUID when two settings are compared.
        /// </summary>
        public class ActiveDirectoryPathComparer : IIdentifierEqualityComparer
        {
            public new bool Equals(object x, object y)
            {
                if (ReferenceEquals(x, y)) return true;
                var a = x as ActiveDirectoryPath;
                var b = y as ActiveDirectoryPath;
                if (a == null || b == null) return false;
                return string.Equals(a.NativeGuid, b.NativeGuid, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(object obj)
            {
                var path = obj as ActiveDirectoryPath;
                return path?.NativeGuid == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(path.NativeGuid);
            }

            public Tuple<string, string> GetIdentifierData(object existing)
            {
                var path = existing as ActiveDirectoryPath;
                return Tuple.Create(path?.NativeGuid, path?.DisplayName);
            }
        }
    }
}
