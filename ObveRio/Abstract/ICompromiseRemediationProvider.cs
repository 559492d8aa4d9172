using System.Collections.Generic;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.PolicyEnforcement;
using ValdaTec.Models.GarsaviaApi;

namespace ObveRio.Abstract
{
    public interface ICompromiseRemediationProvider
    {
        void HandleCompromise(string userNativeGuid, string compromisedAccountName, string compromisedAccountEmail, CompromiseDetectionMethod detectionMethod, PasswordCheckMatchType[] matchTypes,
            IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> rejectionReasons, string policyId);

        void HandleCompromiseDelayed(CompromiseTrackingItem item);
        void HandleCompromiseWithManualRemediation(CompromiseTrackingItem item, string requestedBy, string manualActionId);
    }
}
