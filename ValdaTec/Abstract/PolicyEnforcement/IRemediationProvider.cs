/*
 * Contract for acting on compromised accounts. Two members act directly on an account name,
 * disabling it or forcing a password change. Four members create compromise tracking records:
 * immediate disable, immediate forced change, delayed with an action type and a delay, and notify
 * only. Every member returns a bool, and all the tracking-record members take the account email, a
 * notify-user flag, the alert type, the policy id and name, and the rejection reasons.
 */
using System.Collections.Generic;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.PolicyEnforcement;

namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface IRemediationProvider
	{
		bool DisableUserAccount(string compromisedAccountName);
		bool ForcePasswordChangeOnUserAccount(string compromisedAccountName);

		bool CreateCompromiseTrackingRecordImmediateDisableAccount(string compromisedAccountName, string compromisedAccountEmail, bool notifyAffectedUser, CompromiseAlertType alertType, string policyId, string policyName, IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> rejectionReasons);

		bool CreateCompromiseTrackingRecordImmediateForcePasswordChange(string compromisedAccountName, string compromisedAccountEmail, bool notifyAffectedUser, CompromiseAlertType alertType, string policyId, string policyName, IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> rejectionReasons);

		bool CreateCompromiseTrackingRecordDelayed(string compromisedAccountName, string compromisedAccountEmail, RemediationActionType actionType, int actionDelay, bool notifyAffectedUser, CompromiseAlertType alertType, string policyId, string policyName, IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> rejectionReasons);

		bool CreateCompromiseTrackingRecordNotifyOnly(string compromisedAccountName, string compromisedAccountEmail, bool notifyAffectedUser, CompromiseAlertType alertType, string policyId, string policyName, IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> rejectionReasons);
	}
}
