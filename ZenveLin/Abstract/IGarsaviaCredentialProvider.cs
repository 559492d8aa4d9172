using ZenveLin.Concrete;
using ZenveLin.Interop;

namespace ZenveLin.Abstract
{
    /// <summary>
    /// Entry point for Windows Credential Provider
    /// </summary>
    public interface IGarsaviaCredentialProvider : ICredentialProvider, ICredentialProviderSetUserArray
    {
        /// <summary>
        /// Count of custom credential provider fields that have been created
        /// </summary>
        uint FieldCount { get; }

        /// <summary>
        /// Identifier for the custom policy text credential provider field
        /// </summary>
        uint PolicyTextFieldId { get; }

        /// <summary>
        /// Get the current usage scenario for this credential provider
        /// </summary>
        _CREDENTIAL_PROVIDER_USAGE_SCENARIO UsageScenario { get; }

        /// <summary>
        /// Get flags relevant to the current usage scenario for this credential provider
        /// </summary>
        uint UsageScenarioFlags { get; }
    }
}
