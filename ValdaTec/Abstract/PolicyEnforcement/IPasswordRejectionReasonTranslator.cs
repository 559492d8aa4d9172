/*
 * Turns password check results into a read-only map from rejection reason to match attributes, so
 * each reason appears at most once.
 */
using System.Collections.Generic;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.PolicyEnforcement;

namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface IPasswordRejectionReasonTranslator
	{
		IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> GetRejectionReasons(IEnumerable<CheckPasswordResult> matchResults);
	}
}
