namespace ZenveLin.Abstract {
    /// <summary>
    /// Interacts with Windows to change local and domain account passwords
    /// </summary>
    public interface IPasswordChanger {
        /// <summary>
        /// Change a domain account's password using Windows networking interaction
        /// </summary>
        /// <param name="domain">Domain, e.g. <c>mydomain.com</c>, or account to change, e.g. <c>ad-mydomain</c> for changing
        /// the provisioning account's password in a test environment</param>
        /// <param name="username">Account username</param>
        /// <param name="oldPassword">Account current password</param>
        /// <param name="newPassword">Account intended new password</param>
        /// <returns></returns>
        uint ChangePassword(string domain, string username, string oldPassword, string newPassword);
    }
}
