/*
 * Contract for telling a client why a password was rejected, given the effective policy, the
 * user's identifiers, all match results and a flag for set operations.
 */
using System.Collections.Generic;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface IClientRejectionReasonAdviser
	{
		void AdviseClient(string effectivePolicyId, string effectivePolicyName, string username, string upn, string emailAddress, IEnumerable<CheckPasswordResult> matchResults, bool isSetOperation);
	}
}
