using ZenveLin.Concrete;
using ZenveLin.Interop;

namespace ZenveLin.Abstract
{
    /// <summary>
    /// Creates <seealso cref="GarsaviaCredentialProviderCredential"/> instances
    /// </summary>
    public interface IGarsaviaCredentialProviderCredentialFactory
    {
        /// <summary>
        /// Create an instance given a delegate credential
        /// </summary>
        /// <param name="innerCredential"></param>
        IGarsaviaCredentialProviderCredential Create(ICredentialProviderCredential2 innerCredential);
    }
}
