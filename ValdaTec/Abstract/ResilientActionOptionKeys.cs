namespace ValdaTec.Abstract
{
    /// <summary>
    /// Names of the resilience policies of <see cref="IResilientActionExecutor"/>.
    /// </summary>
    public static class ResilientActionOptionKeys
    {
        /// <summary>Retries an LDAP call up to 3 times, 1 second apart, when the failure is retryable.</summary>
        public const string WAIT_AND_RETRY_IF_RETRYABLE = "WAIT_AND_RETRY_IF_RETRYABLE";

        /// <summary>Retries a web API call up to 3 times with exponential back-off on transient HTTP status codes.</summary>
        public const string API_WAIT_AND_RETRY_WITH_BACKOFF = "API_WAIT_AND_RETRY_WITH_BACKOFF";
    }
}
