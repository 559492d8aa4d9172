using ZenveLin.Interop;

namespace ZenveLin.Abstract
{

    /// <summary>
    /// Creates a new system password credential provider
    /// </summary>
    public interface ISystemPasswordCredentialProviderFactory
    {
        /// <summary>
        /// Factory method
        /// </summary>
        /// <returns></returns>
        ICredentialProvider Create();
    }
}
