/*
 * Checks a password against a locally held custom dictionary. LoadDictionary takes the shared
 * settings, while CheckAsync takes only the password and rules, so the dictionary is kept by the
 * implementer between those calls.
 */
using System.Threading.Tasks;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface ILocalCustomDictionaryChecker
	{
		void LoadDictionary(SelmeRioSharedSettings settings);
		Task<CheckPasswordResult> CheckAsync(string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules);
	}
}
