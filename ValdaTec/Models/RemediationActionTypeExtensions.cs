namespace ValdaTec.Models
{
    public static class RemediationActionTypeExtensions
    {
        /// <summary>Convenience function for distinguishing delayed remediation actions from all others.</summary>
        /// <param name="actionType">The remediation action to evaluate</param>
        /// <returns>True if the action type is one of the known delayed remediation actions</returns>
        public static bool IsDelayedRemediation(this RemediationActionType actionType)
        {
            // Only these two values count as delayed; any other delayed kind must be added here or
            // this returns false.
            return
                actionType == RemediationActionType.ForcePasswordChangeOnLoginDelayed
                || actionType == RemediationActionType.DisableAccountDelayed;
        }
    }
}
