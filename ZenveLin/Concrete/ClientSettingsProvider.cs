using System;
using System.Runtime.InteropServices;
using ZenveLin.Abstract;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace ZenveLin.Concrete
{
    /// <summary>
    /// Reads the client settings from the domain's shared settings (on a client these come from the settings cache
    /// kept by the client utility, or from AD when nothing is cached yet). The password policy described is the
    /// default monitoring policy's.
    /// </summary>
    [ComVisible(false)]
    public class ClientSettingsProvider : IClientSettingsProvider
    {
        private readonly IReadOnlySharedSettingsProvider sharedSettingsProvider;

        public ClientSettingsProvider(IReadOnlySharedSettingsProvider sharedSettingsProvider)
        {
            this.sharedSettingsProvider = sharedSettingsProvider;
        }

        public GarsaviaClientSettings GetGarsaviaClientSettings()
        {
            SelmeRioSharedSettings settings = this.sharedSettingsProvider.Load();
            if (settings == null)
            {
                throw new InvalidOperationException("The Garsavia shared settings are neither cached nor readable from Active Directory.");
            }

            var clientSettings = new GarsaviaClientSettings();

            if (settings.Client != null)
            {
                clientSettings.DisableSystemPasswordCredentialProvider = settings.Client.DisableSystemPasswordCredentialProvider;
                clientSettings.DisableGarsaviaCredentialProvider = settings.Client.DisableGarsaviaCredentialProvider;
            }

            clientSettings.PasswordPolicy.CustomPasswordDictionaryEnabled = settings.CustomPasswordDictionary?.Enabled == true;

            var policy = settings.DefaultMonitoringPolicy?.PasswordPolicy;
            if (policy != null)
            {
                clientSettings.PasswordPolicy.FuzzyPasswordMatching = policy.FuzzyPasswordMatching;
                clientSettings.PasswordPolicy.RootPasswordDetection = policy.RootPasswordDetection;
                clientSettings.PasswordPolicy.RejectCommonPasswords = !policy.ExposedPasswordsOnly;
                clientSettings.PasswordPolicy.BlockUserName = policy.UserAttributeBlockingPolicy?.BlockUserName == true;
                clientSettings.PasswordPolicy.BlockUserDisplayName = policy.UserAttributeBlockingPolicy?.BlockUserDisplayName == true;
                clientSettings.PasswordPolicy.BlockUserEmail = policy.UserAttributeBlockingPolicy?.BlockUserEmail == true;
                clientSettings.PasswordPolicy.PasswordSimilarityEnabled = policy.PasswordSimilarityBlockingPolicy?.Enabled == true;
            }

            return clientSettings;
        }
    }
}
