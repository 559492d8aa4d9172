using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Abstract
{
    /// <summary>
    /// Checks an API (product) key against the account-status endpoint.
    /// </summary>
    public interface IApiKeyValidator
    {
        /// <summary>
        /// Returns the status of the key; an empty key is <see cref="ApiKeyStatus.InvalidKey"/>.
        /// </summary>
        ApiKeyStatus Validate(string apiKey);

        /// <summary>
        /// Returns the whole account status for the key (only the key status when the key is refused).
        /// </summary>
        AccountStatusResponse ValidateAndReturnResult(string apiKey);
    }
}
