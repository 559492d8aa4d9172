/*
 * Checks an API key by asking the Garsavia API client for the account status of the current
 * domain, whose DNS name comes from the AD data provider. Both entry points share the same
 * blank-key guard and remote call: Validate reduces the outcome to an ApiKeyStatus, while
 * ValidateAndReturnResult returns the whole AccountStatusResponse.
 */
namespace ValdaTec.Concrete
{
    using ValdaTec.Abstract;
    using ValdaTec.Abstract.ActiveDirectory;
    using ValdaTec.Abstract.WebComms;
    using ValdaTec.Concrete.WebComms;
    using ValdaTec.Models.GarsaviaApi;

    /// <inheritdoc />
    public class ApiKeyValidator: IApiKeyValidator
    {
        private readonly IAdDataAccessProvider adDataAccessProvider;

        private readonly IGarsaviaApiClient apiClient;

        public ApiKeyValidator(IAdDataAccessProvider adDataAccessProvider, IGarsaviaApiClient apiClient)
        {
            this.adDataAccessProvider = adDataAccessProvider;
            this.apiClient = apiClient;
        }

        /// <inheritdoc />
        public ApiKeyStatus Validate(string apiKey)
        {
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                try
                {
                    // The response is discarded here; getting past this call without an
                    // AccountStatusApiException is what counts as Ok.
                    this.apiClient.GetAccountStatus(
                        adDataAccessProvider.GetDomainAttributes(null).DomainDnsName,
                        apiKey,
                        true);

                    return ApiKeyStatus.Ok;
                }
                catch (AccountStatusApiException e)
                {
                    // Only AccountStatusApiException becomes a status; any other exception,
                    // including one from the domain lookup, goes on to the caller.
                    return e.Status;
                }
            }

            // Null, empty and whitespace-only keys end up here without any remote call.
            return ApiKeyStatus.InvalidKey;
        }

        /// <inheritdoc />
        public AccountStatusResponse ValidateAndReturnResult(string apiKey)
        {
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                try
                {
                    return this.apiClient.GetAccountStatus(
                        this.adDataAccessProvider.GetDomainAttributes(null).DomainDnsName,
                        apiKey,
                        true);
                }
                catch (AccountStatusApiException e)
                {
                    // A status failure still yields a response object, with only KeyStatus set, so
                    // callers read the status rather than catch an exception.
                    return new AccountStatusResponse
                    {
                        KeyStatus = e.Status
                    };
                }
            }

            return new AccountStatusResponse
            {
                KeyStatus = ApiKeyStatus.InvalidKey
            };
        }
    }
}
