using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Serialization.JsonNet;
using Newtonsoft.Json;

namespace ValdaTec.Models.PolicyEnforcement
{
    public class GetEffectiveUserPolicyResult
    {
        public GetEffectiveUserPolicyResult(string userDn, string userNativeGuid, SelmeRioSharedSettingsV5.MonitoringPolicy effectivePolicy)
        {
            UserDn = userDn;
            UserNativeGuid = userNativeGuid;
            EffectivePolicy = effectivePolicy;
            UserExists = !string.IsNullOrWhiteSpace(userDn);
            UserIsMonitored = effectivePolicy != null;
        }
        public GetEffectiveUserPolicyResult() : this(null, null, null) { }
        public string UserDn { get; }
        public string UserNativeGuid { get; }
        public SelmeRioSharedSettingsV5.MonitoringPolicy EffectivePolicy { get; }
        public bool UserExists { get;}
        public bool UserIsMonitored { get; }
    }
}
