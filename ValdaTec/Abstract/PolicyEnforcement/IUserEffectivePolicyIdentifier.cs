/*
 * Works out which policy applies to a user in a domain from the shared settings, and takes a
 * reporter for directory access problems met along the way.
 */
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.PolicyEnforcement;

namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface IUserEffectivePolicyIdentifier
	{
		GetEffectiveUserPolicyResult GetEffectiveUserPolicy(SelmeRioSharedSettings settings, string domain, string username, IAdAccessIssueStatusReporter ldapObjectSkipper);
	}
}
