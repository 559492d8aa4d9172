/*
 * Synchronous API client contract that checks either a plaintext password or an NTLM hash byte
 * array, each with its own REST settings.
 */
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Abstract.WebComms
{
	public interface ICheckPlainTextPasswordOrHashApiClient
	{
		CheckPasswordResult CheckPassword(string password, IRestClientSettings restSettings);

		CheckPasswordResult CheckNtlmHash(byte[] ntlmHash, IRestClientSettings restSettings);
	}
}
