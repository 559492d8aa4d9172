/*
 * Asynchronously compares a new password with the old one under a monitoring policy and returns a
 * CheckPasswordResult.
 */
using System.Threading.Tasks;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface IPasswordSimilarityChecker
	{
		Task<CheckPasswordResult> CheckAsync(SelmeRioSharedSettingsV5.MonitoringPolicy policy, string oldPassword, string password);
	}
}
