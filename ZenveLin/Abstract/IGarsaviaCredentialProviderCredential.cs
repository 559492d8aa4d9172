using ZenveLin.Interop;

namespace ZenveLin.Abstract
{
    /// <summary>
    /// Entry point for Garsavia credential provider application logic
    /// </summary>
    public interface IGarsaviaCredentialProviderCredential : ICredentialProviderCredential2
    {
        /// <summary>
        /// Get or set the reference to the credential provider managing this credential
        /// </summary>
        IGarsaviaCredentialProvider CredProvider { get; set; }
    }
}
