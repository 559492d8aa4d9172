using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Exceptions;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ValdaTec.Concrete.DataStorage.Local
{
    /// <summary>
    /// The local cache of user credentials: one record per user (by native GUID) in the secure data store,
    /// protected with the account key of the current subscription. Records written with an earlier account key
    /// are still read, and rewritten with the current key.
    /// </summary>
    public class SecureUserCredentialStorage : ISecureUserCredentialStorage
    {
        private const string SkipMarkerName = ".skip";

        private readonly ISecureDataStorage secureDataStorage;
        private readonly IStorageFilenameGenerator filenameGenerator;
        private readonly Lazy<IGarsaviaLicenseManager> licenseManager;
        private readonly Func<string, AccountKey> accountKeyFactory;
        private readonly ILoggerService logger;
        private readonly ConcurrentDictionary<string, object> userLocks =
            new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public SecureUserCredentialStorage(ISecureDataStorage secureDataStorage, IStorageFilenameGenerator filenameGenerator,
            Lazy<IGarsaviaLicenseManager> licenseManager, Func<string, AccountKey> accountKeyFactory, ILoggerService logger)
        {
            this.secureDataStorage = secureDataStorage;
            this.filenameGenerator = filenameGenerator;
            this.licenseManager = licenseManager;
            this.accountKeyFactory = accountKeyFactory;
            this.logger = logger;
        }

        public void EraseCredentialStore()
        {
            var path = filenameGenerator.GetPathForUser();
            if (!secureDataStorage.ClearStorage(path))
                throw new IOException("The local credential store could not be erased completely: " + path);

            logger.Info(LogEventCategory.Persistence, LogEventFunctionalArea.SecureStorage, "Local credential store erased.");
        }

        public IEnumerable<string> ListAllUserRecords()
        {
            return secureDataStorage.FindRecords(filenameGenerator.GetPathForUser())
                .Where(x => !string.Equals(Path.GetFileName(x.Replace('/', Path.DirectorySeparatorChar)), SkipMarkerName, StringComparison.Ordinal))
                .ToList();
        }

        public bool Delete(string nativeGuid)
        {
            return secureDataStorage.Remove(filenameGenerator.GetFilenameForUser(nativeGuid));
        }

        public bool Exists(string nativeGuid)
        {
            return !string.IsNullOrWhiteSpace(nativeGuid) && secureDataStorage.Exists(filenameGenerator.GetFilenameForUser(nativeGuid));
        }

        public ActiveDirectoryUserCredentials Load(string nativeGuid, IAdAccessIssueStatusReporter ldapObjectSkipper)
        {
            return LoadRecord(filenameGenerator.GetFilenameForUser(nativeGuid), nativeGuid, ldapObjectSkipper);
        }

        public ActiveDirectoryUserCredentials LoadByName(string filename, IAdAccessIssueStatusReporter ldapObjectSkipper)
        {
            return LoadRecord(filename, filenameGenerator.GetNativeGuidFromFilename(filename), ldapObjectSkipper);
        }

        public SaveCredentialResult Save(ActiveDirectoryUserCredentials credentials, IAdAccessIssueStatusReporter ldapObjectSkipper,
            bool force = false)
        {
            if (credentials == null) throw new ArgumentNullException(nameof(credentials));

            if (string.IsNullOrWhiteSpace(credentials.Password) && (credentials.NtlmHash == null || credentials.NtlmHash.Length == 0))
                return SaveCredentialResult.FailedDueToLackOfCredential;

            if (string.IsNullOrWhiteSpace(credentials.NativeGuid))
            {
                logger.Warn(LogEventCategory.Persistence, LogEventFunctionalArea.CredentialManagement,
                    "Credential for " + credentials.AccountName + " not saved: it has no native GUID.");
                return SaveCredentialResult.Failed;
            }

            var accountKey = licenseManager.Value.AccountKey;
            if (accountKey == null)
            {
                logger.Warn(LogEventCategory.Persistence, LogEventFunctionalArea.CredentialManagement,
                    "Credential for " + credentials.AccountName + " not saved: no account key is available.");
                return SaveCredentialResult.Failed;
            }

            var name = filenameGenerator.GetFilenameForUser(credentials.NativeGuid);
            try
            {
                var result = SaveCredentialResult.New;
                PerformWithUserCredentialLock(credentials.NativeGuid, () =>
                {
                    if (secureDataStorage.Exists(name))
                    {
                        result = SaveCredentialResult.Updated;
                        if (!force)
                        {
                            var existing = TryRead(name, out _);
                            if (existing != null && existing.Timestamp >= credentials.Timestamp)
                            {
                                result = SaveCredentialResult.Ignored;
                                return;
                            }
                        }
                    }

                    secureDataStorage.WriteData(name, credentials, accountKey.Render());
                });

                return result;
            }
            catch (Exception ex)
            {
                logger.Error(LogEventCategory.Persistence, LogEventFunctionalArea.CredentialManagement, ex,
                    "Error saving credential for " + credentials.AccountName + ": " + ex.Message);
                return SaveCredentialResult.Failed;
            }
        }

        public void PerformWithUserCredentialLock(string nativeGuid, Action action)
        {
            var lockObject = userLocks.GetOrAdd(nativeGuid ?? string.Empty, _ => new object());
            lock (lockObject)
            {
                action();
            }
        }

        public void RepairCredentialIfNeeded(string oldAccountKey, string newAccountKey, string filename,
            IAdAccessIssueStatusReporter ldapObjectSkipper)
        {
            if (string.IsNullOrWhiteSpace(newAccountKey) || string.IsNullOrWhiteSpace(filename)) return;

            var nativeGuid = filenameGenerator.GetNativeGuidFromFilename(filename);
            var newKey = accountKeyFactory(newAccountKey).Render();

            PerformWithUserCredentialLock(nativeGuid, () =>
            {
                if (!secureDataStorage.Exists(filename)) return;
                if (TryReadWithKey(filename, newKey) != null) return;

                if (string.IsNullOrWhiteSpace(oldAccountKey)) return;
                var credentials = TryReadWithKey(filename, accountKeyFactory(oldAccountKey).Render());
                if (credentials == null)
                {
                    ldapObjectSkipper?.ReportSkippedObject("objectGUID", nativeGuid, filename);
                    logger.Warn(LogEventCategory.Persistence, LogEventFunctionalArea.CredentialManagement,
                        "Cached credential " + filename + " cannot be read with the previous account key; not repaired.");
                    return;
                }

                secureDataStorage.WriteData(filename, credentials, newKey);
                logger.Debug(LogEventCategory.Persistence, LogEventFunctionalArea.CredentialManagement,
                    "Cached credential " + filename + " re-protected with the current account key.");
            });
        }

        private ActiveDirectoryUserCredentials LoadRecord(string name, string nativeGuid, IAdAccessIssueStatusReporter ldapObjectSkipper)
        {
            ActiveDirectoryUserCredentials credentials = null;
            PerformWithUserCredentialLock(nativeGuid, () =>
            {
                if (!secureDataStorage.Exists(name)) return;

                credentials = TryRead(name, out var readWithCurrentKey);
                if (credentials == null)
                {
                    ldapObjectSkipper?.ReportSkippedObject("objectGUID", nativeGuid, name);
                    throw new CorruptCredentialException(nativeGuid, null);
                }

                if (!readWithCurrentKey && licenseManager.Value.AccountKey != null)
                    secureDataStorage.WriteData(name, credentials, licenseManager.Value.AccountKey.Render());
            });

            return credentials;
        }

        /// <summary>Reads a record with the current account key, then with the earlier ones (newest first).</summary>
        private ActiveDirectoryUserCredentials TryRead(string name, out bool readWithCurrentKey)
        {
            readWithCurrentKey = false;
            var currentKey = licenseManager.Value.AccountKey;
            var keys = new List<AccountKey>();
            if (currentKey != null) keys.Add(currentKey);
            var allKeys = licenseManager.Value.AllAccountKeys;
            if (allKeys != null) keys.AddRange(allKeys.Reverse().Where(x => x != null && !ReferenceEquals(x, currentKey)));

            foreach (var key in keys)
            {
                var credentials = TryReadWithKey(name, key.Render());
                if (credentials != null)
                {
                    readWithCurrentKey = ReferenceEquals(key, currentKey);
                    return credentials;
                }
            }

            return null;
        }

        private ActiveDirectoryUserCredentials TryReadWithKey(string name, byte[] key)
        {
            try
            {
                return secureDataStorage.ReadData<ActiveDirectoryUserCredentials>(name, key);
            }
            catch (Exception ex) when (!(ex is IOException))
            {
                return null;
            }
        }
    }
}
