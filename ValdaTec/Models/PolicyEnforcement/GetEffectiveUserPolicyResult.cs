/*
 * Captures the result of looking up a user's effective monitoring policy; both flags are computed
 * once from the constructor arguments and have no setters.
 */
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using Newtonsoft.Json;

namespace ValdaTec.Models.PolicyEnforcement
{
    public class GetEffectiveUserPolicyResult
    {
        public GetEffectiveUserPolicyResult(string distinguishedName, string nativeGuid, SelmeRioSharedSettingsV5.MonitoringPolicy matchedPolicy)
        {
            UserDn = distinguishedName;
            UserNativeGuid = nativeGuid;
            EffectivePolicy = matchedPolicy;
            // A null, empty or whitespace DN means no user, so the parameterless constructor gives
            // both flags false.
            UserExists = !string.IsNullOrWhiteSpace(distinguishedName);
            UserIsMonitored = matchedPolicy != null;
        }
        public GetEffectiveUserPolicyResult() : this(null, null, null) { }
        public string UserDn { get; }
        public string UserNativeGuid { get; }
        public SelmeRioSharedSettingsV5.MonitoringPolicy EffectivePolicy { get; }
        public bool UserExists { get;}
        public bool UserIsMonitored { get; }
    }
}
