/*
 * Declares the client-side lookups for a user: monitored data by native GUID, and the effective
 * Windows and Garsavia password policies and Active Directory credentials by domain and user name.
 * Two helpers try to take the domain or the user name out of a specified user name.
 */
using System.Runtime.InteropServices;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace CalteRex.Abstract
{
    /// <summary>
    /// ComVisible(false) keeps this interface out of COM type exposure.
    /// </summary>
    [ComVisible(false)]
    public interface IClientDataHelper
    {
        void InitDefaultTimeoutsForClient();

        GarsaviaAdMonitoredUserData GetMonitoredUserData(string nativeGuid);
        WindowsDomainPasswordPolicySettings GetEffectiveWindowsPasswordPolicy(string domainName, string username);
        SelmeRioSharedSettingsV5.MonitoringPolicy GetEffectiveGarsaviaPasswordPolicy(string domainName, string username,
            SelmeRioSharedSettings settings);
        ActiveDirectoryUserCredentials GetAdUserCredObject(string domainName, string username);
        string TryGetUserDomainName(string specifiedUsername);
        string TryGetUserName(string specifiedUsername);
    }
}
