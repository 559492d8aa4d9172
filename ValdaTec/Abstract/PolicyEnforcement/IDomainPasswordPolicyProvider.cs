/*
 * Contract that yields the effective Windows password policy settings for a user in a domain, and
 * caches every domain's custom policies, reporting failures to an error handler and taking a
 * cancellation token.
 */
using System.Threading;
using ValdaTec.Models;

namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface IDomainPasswordPolicyProvider
	{
		WindowsDomainPasswordPolicySettings GetEffectiveWindowsPasswordPolicySettings(string domain, string username);
		void CacheAllDomainCustomPasswordPolicies(IUnexpectedErrorHandler errorHandler, CancellationToken cancelToken);
	}
}
