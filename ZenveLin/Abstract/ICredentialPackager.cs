using ZenveLin.Interop;

namespace ZenveLin.Abstract {
    /// <summary>
    /// Generates packaged credentials for internal authentication methods
    /// </summary>
    public interface ICredentialPackager {
        /// <summary>
        /// Package the specified credentials
        /// </summary>
        /// <param name="flags"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION PackageCredentials(int flags, string username, string password);

        /// <summary>
        /// Package unlock credentials specifically
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION PackageCredentialsForUnlock(string username, string password);
    }
}
