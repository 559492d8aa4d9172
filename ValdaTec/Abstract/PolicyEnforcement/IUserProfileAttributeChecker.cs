/*
 * Checks a password against the user's own profile data: display name, user name and email.
 * InitializeAttributes is the only member that receives the user's credentials record and policy,
 * so the three check methods, which take only the password and rules, depend on the state it
 * stores.
 */
using System.Threading.Tasks;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface IUserProfileAttributeChecker
	{
		void InitializeAttributes(ActiveDirectoryUserCredentials userData, SelmeRioSharedSettingsV5.MonitoringPolicy policy);
		Task<CheckPasswordResult> CheckDisplayNameAsync(string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules);
		Task<CheckPasswordResult> CheckUserNameAsync(string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules);
		Task<CheckPasswordResult> CheckEmailAsync(string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules);
	}
}
