using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace CalteRex.Models
{
    /// <summary>
    /// What the client needs to explain the password rules to one user at password change time: the user's AD
    /// identity, the effective Windows and Garsavia password policies and the shared settings they came from.
    /// Cached per user in an encrypted file.
    /// </summary>
    public class UserPasswordChangeContextData
    {
        public UserPasswordChangeContextData()
        {
        }

        public UserPasswordChangeContextData(string domainName, string username, ActiveDirectoryUserCredentials userCredentials,
            WindowsDomainPasswordPolicySettings windowsPolicy, SelmeRioSharedSettingsV5.MonitoringPolicy garsaviaPolicy,
            SelmeRioSharedSettings settings)
        {
            DomainName = domainName;
            Username = username;
            UserCredentials = userCredentials;
            WindowsPolicy = windowsPolicy;
            GarsaviaPolicy = garsaviaPolicy;
            Settings = settings;
        }

        public string DomainName { get; set; }

        public string Username { get; set; }

        public ActiveDirectoryUserCredentials UserCredentials { get; set; }

        public WindowsDomainPasswordPolicySettings WindowsPolicy { get; set; }

        public SelmeRioSharedSettingsV5.MonitoringPolicy GarsaviaPolicy { get; set; }

        public SelmeRioSharedSettings Settings { get; set; }
    }
}
