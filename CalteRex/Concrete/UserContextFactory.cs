/*
 * Builds, stores, reads and deletes an encrypted per-user cache of password-change context, one
 * file per domain and username. CreateAndCache gathers the user's directory credentials, then the
 * domain's shared settings and effective product policy when a GUID is known, and the Windows
 * password policy; it serializes them to JSON, encrypts the text and writes it to the local cache
 * folder. Get undoes that chain (read, decrypt, deserialize) and returns null on any failure,
 * while Remove deletes the file. All three share GetCacheFilename, so the same names in any letter
 * case map to one file. File reads and writes are given an attempt limit and delay, and each
 * failed attempt is reported through an event subscribed in the constructor.
 */
using System;
using ValdaTec.Abstract;
using ValdaTec.Abstract.Crypto;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings;
using CalteRex.Abstract;
using System.IO;
using CalteRex.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using static ValdaTec.Constants;
using ValdaTec.Models;
using ValdaTec.Models.Events;
using ValdaTec.Models.Logging;
using ValdaTec.Models.Audit;
using ValdaTec.Models.Logging.Automation;
using Newtonsoft.Json;

namespace CalteRex.Concrete
{
    public class UserContextFactory : IUserContextFactory
    {
        /// <summary>
        /// Pause between file attempts; with MaxFileOperationAttempts of 50, the delays alone can
        /// add up to about five seconds for one read or write.
        /// </summary>
        private static readonly TimeSpan FileOperationFailedAttemptDelay = TimeSpan.FromMilliseconds(100);
        private const int MaxFileOperationAttempts = 50;

        private readonly IDataHasher dataHasher;
        private readonly IFileOperations fileOperations;
        private readonly IReadOnlySharedSettingsProvider settingsProvider;
        private readonly IClientDataHelper clientDataHelper;
        private readonly ISymmetricEncryptionProvider encryptionProvider;
        private readonly IGarsaviaLicenseManager licenseManager;
        private readonly ILoggerService loggerService;


        public UserContextFactory(IDataHasher dataHasher, IFileOperations fileOperations, IReadOnlySharedSettingsProvider settingsProvider, IClientDataHelper clientDataHelper, ISymmetricEncryptionProvider encryptionProvider, IGarsaviaLicenseManager licenseManager, ILoggerService loggerService)
        {
            this.dataHasher = dataHasher;
            this.fileOperations = fileOperations;
            this.settingsProvider = settingsProvider;
            this.clientDataHelper = clientDataHelper;
            this.encryptionProvider = encryptionProvider;
            this.licenseManager = licenseManager;
            this.loggerService = loggerService;

            // Every failed read or write attempt made through fileOperations is sent to the
            // automation log by the handler at the bottom of this class.
            this.fileOperations.OnOperationAttemptException += FileOperationsOnOnOperationAttemptException;
        }

        /// <summary>
        /// Blank names return null here because GetCacheFilename calls ToUpper on both arguments
        /// and would throw on null.
        /// </summary>
        public string GetCacheFilenameForUser(string domainName, string username)
        {
            if (string.IsNullOrWhiteSpace(domainName) || string.IsNullOrWhiteSpace(username))
                return null;

            return GetCacheFilename(domainName, username);
        }

        /// <summary>
        /// Only an exception from the directory lookup stops this method; a missing user, missing
        /// settings or a failed policy load still ends in a write, with the missing parts left
        /// null.
        /// </summary>
        public void CreateAndCache(string domainName, string username)
        {
            if (string.IsNullOrWhiteSpace(domainName) || string.IsNullOrWhiteSpace(username))
                return;

            string filename = GetCacheFilename(domainName, username);

            ActiveDirectoryUserCredentials credObject = null;
            SelmeRioSharedSettings settings = null;
            SelmeRioSharedSettingsV5.MonitoringPolicy garsaviaPolicy = null;
            WindowsDomainPasswordPolicySettings windowsPolicy = null;

            try
            {
                this.loggerService.Trace(LogEventCategory.Debug, LogEventFunctionalArea.General, this.GetType().Name + ".CreateAndCache BEFORE GetAdUserCredObject");
                credObject = this.clientDataHelper.GetAdUserCredObject(domainName, username);
                if (credObject == null)
                {
                    // The stale cache file is deleted, but execution goes on, so a new file
                    // holding null credentials is written at the end.
                    Remove(domainName, username);
                    this.loggerService.Debug(LogEventCategory.Debug, LogEventFunctionalArea.General, "User data not found for " + domainName + "\\" + username);
                }
            }
            catch (Exception ex)
            {
                this.loggerService.Error(LogEventCategory.Debug, LogEventFunctionalArea.General, ex, "Failed to query user data from AD: " + ex.GetType().Name + " - " + ex.Message);
                // Returning here leaves any existing cache file for this user untouched.
                return;
            }

            // Get policy data if we have the user's GUID
            if (!string.IsNullOrWhiteSpace(credObject?.NativeGuid))
            {
                try
                {
                    this.loggerService.Trace(LogEventCategory.Debug, LogEventFunctionalArea.General, this.GetType().Name + ".CreateAndCache BEFORE Load Settings");
                    // Settings are read fresh for the domain rather than from a cache, so the
                    // stored context reflects the current directory state.
                    settings = this.settingsProvider.LoadForDomainWithoutCache(domainName);
                    if (settings == null)
                    {
                        // As with missing credentials, the file is removed here but rewritten at
                        // the end, this time with null settings and null product policy.
                        Remove(domainName, username);
                        this.loggerService.Debug(LogEventCategory.Debug, LogEventFunctionalArea.General, "Failed to load Garsavia settings from AD.");
                    }
                    else
                    {
                        this.loggerService.Trace(LogEventCategory.Debug, LogEventFunctionalArea.General, this.GetType().Name + ".CreateAndCache BEFORE GetEffectiveGarsaviaPasswordPolicy");
                        GarsaviaAdMonitoredUserData monitoredUserData = this.clientDataHelper.GetMonitoredUserData(credObject.NativeGuid);
                        // The license check uses the monitored user data, whether the initial
                        // daily license scan is complete, and the current plan; when it fails,
                        // settings are still cached but the product policy stays null.
                        if (!ValdaTec.Utilities.IsMonitoredUserProtected(monitoredUserData, settings.InitialDailyLicenseScanComplete,
                            this.licenseManager.Plan, this.loggerService))
                        {
                            // do not load Garsavia policy data
                            this.loggerService.Warn(LogEventCategory.Debug, LogEventFunctionalArea.General, "Account " + username + " will not be shown policy text due to insufficient licenses.");
                        }
                        else
                        {
                            
                            garsaviaPolicy = this.clientDataHelper.GetEffectiveGarsaviaPasswordPolicy(domainName, username, settings);
                            this.loggerService.Debug(LogEventCategory.Debug, LogEventFunctionalArea.General, "User is not explicitly blocked from policy protection. Loading policy.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in this block is only logged, so settings may be set while
                    // garsaviaPolicy is null, and the Windows policy is still loaded below.
                    this.loggerService.Error(LogEventCategory.Debug, LogEventFunctionalArea.General, ex, "Failed to load Garsavia policy data: " + ex.GetType().Name + " - " + ex.Message);
                }
            }

            try
            {
                // Windows policy can always be loaded
                this.loggerService.Trace(LogEventCategory.Debug, LogEventFunctionalArea.General, this.GetType().Name + ".CreateAndCache BEFORE GetEffectiveWindowsPasswordPolicy");
                windowsPolicy = this.clientDataHelper.GetEffectiveWindowsPasswordPolicy(domainName, username);
            }
            catch (Exception ex)
            {
                // On failure windowsPolicy stays null and the file is written without it.
                this.loggerService.Error(LogEventCategory.Debug, LogEventFunctionalArea.General, ex, "Failed to load Windows policy data: " + ex.GetType().Name + " - " + ex.Message);
            }

            // Any of credObject, windowsPolicy, garsaviaPolicy and settings may be null at this
            // point, so readers of the cached data must allow for that.
            UserPasswordChangeContextData contextData =
                new UserPasswordChangeContextData(domainName, username, credObject,
                    windowsPolicy, garsaviaPolicy, settings);

            string unencryptedUserData = JsonConvert.SerializeObject(contextData);
            // The file holds only ciphertext, so Get can read it back only through the same
            // encryption provider and key.
            string encryptedUserData = this.encryptionProvider.EncryptString(unencryptedUserData);
            this.fileOperations.WriteAllText(filename, encryptedUserData, MaxFileOperationAttempts,
                FileOperationFailedAttemptDelay);
        }

        /// <summary>
        /// Null is returned for blank names, a missing file, empty or whitespace content, or any
        /// exception while reading, decrypting or deserializing.
        /// </summary>
        public UserPasswordChangeContextData Get(string domainName, string username)
        {
            if (string.IsNullOrWhiteSpace(domainName) || string.IsNullOrWhiteSpace(username))
                return null;

            string filename = GetCacheFilename(domainName, username);
            if (this.fileOperations.FileExists(filename))
            {
                try
                {
                    string cachedData = this.fileOperations.ReadAllText(filename, MaxFileOperationAttempts,
                        FileOperationFailedAttemptDelay);
                    if (!string.IsNullOrWhiteSpace(cachedData))
                    {
                        string decryptedData = this.encryptionProvider.DecryptString(cachedData);
                        // A file left by a failed or partial write fails decryption or parsing
                        // here and falls into the catch below.
                        return JsonConvert.DeserializeObject<UserPasswordChangeContextData>(decryptedData);
                    }
                }
                catch (Exception ex)
                {
                    // Invalid data, return null below
                    this.loggerService.Error(LogEventCategory.Debug, LogEventFunctionalArea.General, ex, "Failed to read cached user context data: " + ex.GetType().Name + " - " + ex.Message);
                }
            }

            return null;
        }

        public void Remove(string domainName, string username)
        {
            if (string.IsNullOrWhiteSpace(domainName) || string.IsNullOrWhiteSpace(username))
                return;

            string filename = GetCacheFilename(domainName, username);
            // Deletion goes through TryDeleteFile, and its result is not checked, so a file that
            // cannot be deleted stays without any error here.
            if (this.fileOperations.FileExists(filename))
            {
                this.fileOperations.TryDeleteFile(filename);
            }
        }


        private string GetCacheFilename(string domainName, string username)
        {
            // Upper-casing both parts makes the key case-insensitive: "corp" and "jdoe" give the
            // SHA-256 hex of "CORP\JDOE", so the file name is that hex plus ".dat" and contains
            // neither name.
            string filename = this.dataHasher.calcSHA256HashHex(domainName.ToUpper() + @"\" + username.ToUpper());
            return Path.Combine(LocalStorage.CacheFolder, filename + ".dat");
        }

        private void FileOperationsOnOnOperationAttemptException(object sender, FileOperationAttemptExceptionEventArgs e)
        {
            // The event arguments are passed as they are to the automation log under the retry
            // event kind.
            this.loggerService.AutomationInfo(AutomationEventKind.RetryFileOperationAttemptException, e);
        }
    }
}
