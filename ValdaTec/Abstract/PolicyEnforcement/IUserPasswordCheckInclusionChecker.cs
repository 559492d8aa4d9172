/*
 * Decides whether a user's password operation should be checked, and hands back the chosen
 * monitoring policy through the out parameter.
 */
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface IUserPasswordCheckInclusionChecker
	{
		bool ShouldCheckOperation(SelmeRioSharedSettings settings, IPasswordCheckNotifier notifier, string username, bool setOperation, bool isCmp, out SelmeRioSharedSettingsV5.MonitoringPolicy policy);
	}
}
