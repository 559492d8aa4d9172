/*
 * Response payloads for account queries. Status carries the key state, the account key and a plan
 * that a new object already holds. Usage carries unsigned call and match counters for each API.
 */
namespace ValdaTec.Models.GarsaviaApi
{
    public class AccountStatusResponse
    {
        public ApiKeyStatus KeyStatus { get; set; }
	    public string AccountKey { get; set; }
        public GarsaviaApiUsagePlan Plan { get; set; } = new GarsaviaApiUsagePlan();
    }

    public class AccountUsageResponse
    {
        public uint ApiCallUsage { get; set; }
        public uint PasswordApiCalls { get; set; }
        public uint PasswordApiMatches { get; set; }
        public uint CredentialsApiCalls { get; set; }
        public uint CredentialsApiMatches { get; set; }
        public uint ExposuresApiCalls { get; set; }
        public uint ExposuresApiMatches { get; set; }
    }
}
