using System;
using System.IO;
using CalteRex.Abstract;
using Newtonsoft.Json;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.Crypto;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Concrete.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.Events;

namespace CalteRex.Concrete
{
    /// <summary>
    /// The shared settings as the client sees them: <see cref="Refresh"/> reads them from AD and keeps them in an
    /// encrypted cache file, and <see cref="Load"/> for this machine's domain answers from that cache (so the client
    /// works while no domain controller is reachable), falling back to AD when nothing is cached yet.
    /// </summary>
    public class GlobalSettingsRepository : ReadOnlySharedSettingsProvider, IGlobalSettingsRepository
    {
        private static readonly TimeSpan FileOperationFailedAttemptDelay = TimeSpan.FromMilliseconds(100);
        private const int MaxFileOperationAttempts = 50;
        private const string CacheFileName = "GlobalSettings.dat";

        private readonly IFileOperations fileOperations;
        private readonly ISymmetricEncryptionProvider encryptionProvider;
        private readonly Func<IFileSystemWatcher> fileSystemWatcherFactory;
        private readonly ILoggerService logger;
        private readonly object syncObj = new object();

        private SelmeRioSharedSettings cachedSettings;
        private bool cacheFileRead;
        private IFileSystemWatcher cacheFileWatcher;

        public GlobalSettingsRepository(IAdDataAccessProvider adDataAccessProvider, IDataCachingPolicy cachingPolicy,
            ILoggerService logger, IFileOperations fileOperations, ISymmetricEncryptionProvider encryptionProvider,
            Func<IFileSystemWatcher> fileSystemWatcherFactory)
            : base(adDataAccessProvider, cachingPolicy, logger)
        {
            this.logger = logger;
            this.fileOperations = fileOperations;
            this.encryptionProvider = encryptionProvider;
            this.fileSystemWatcherFactory = fileSystemWatcherFactory;

            EnsureCacheFolder();
        }

        public event EventHandler SettingsUpdated;
        public event EventHandler SettingsReloaded;

        public static string CacheFilePath => Path.Combine(Constants.LocalStorage.CacheFolder, CacheFileName);

        public bool HasSettings => GetCachedSettings() != null;

        public override SelmeRioSharedSettings Load(string domain = null)
        {
            if (domain == null)
            {
                var settings = GetCachedSettings();
                if (settings != null)
                    return settings;
            }

            return base.Load(domain);
        }

        public void Refresh()
        {
            var settings = LoadForDomainWithoutCache();
            if (settings == null)
            {
                logger.Warn(LogEventCategory.Persistence, LogEventFunctionalArea.Settings,
                    "Unable to read the shared settings from AD; the cached settings are kept.");
                return;
            }

            EnsureCacheFolder();
            var json = JsonConvert.SerializeObject(settings, JsonHelpers.GetSerializerSettings());
            fileOperations.WriteAllText(CacheFilePath, encryptionProvider.EncryptString(json), MaxFileOperationAttempts,
                FileOperationFailedAttemptDelay);

            lock (syncObj)
            {
                cachedSettings = settings;
                cacheFileRead = true;
            }

            logger.Debug(LogEventCategory.Persistence, LogEventFunctionalArea.Settings, "Shared settings cached in " + CacheFilePath);
            SettingsUpdated?.Invoke(this, EventArgs.Empty);
        }

        public void WatchForCacheFileChanges()
        {
            lock (syncObj)
            {
                if (cacheFileWatcher != null)
                    return;

                EnsureCacheFolder();
                var watcher = fileSystemWatcherFactory();
                watcher.FileChanged += CacheFileWatcherOnFileChanged;
                watcher.Error += CacheFileWatcherOnError;
                watcher.WatchFileForCreationOrChanges(CacheFilePath);
                cacheFileWatcher = watcher;
            }
        }

        public void Dispose()
        {
            lock (syncObj)
            {
                if (cacheFileWatcher != null)
                {
                    cacheFileWatcher.FileChanged -= CacheFileWatcherOnFileChanged;
                    cacheFileWatcher.Error -= CacheFileWatcherOnError;
                    cacheFileWatcher.Dispose();
                    cacheFileWatcher = null;
                }
            }
        }

        private SelmeRioSharedSettings GetCachedSettings()
        {
            lock (syncObj)
            {
                if (!cacheFileRead)
                {
                    cachedSettings = ReadCacheFile();
                    cacheFileRead = true;
                }

                return cachedSettings;
            }
        }

        private SelmeRioSharedSettings ReadCacheFile()
        {
            try
            {
                if (!fileOperations.FileExists(CacheFilePath))
                    return null;

                var encrypted = fileOperations.ReadAllText(CacheFilePath, MaxFileOperationAttempts, FileOperationFailedAttemptDelay);
                if (string.IsNullOrWhiteSpace(encrypted))
                    return null;

                var json = encryptionProvider.DecryptString(encrypted);
                return JsonConvert.DeserializeObject<SelmeRioSharedSettings>(json, JsonHelpers.GetSerializerSettings());
            }
            catch (Exception ex)
            {
                logger.Error(LogEventCategory.Persistence, LogEventFunctionalArea.Settings, ex,
                    "Failed to read the cached shared settings: " + ex.GetType().Name + " - " + ex.Message);
                return null;
            }
        }

        private void CacheFileWatcherOnFileChanged(object sender, FileChangedEventArgs e)
        {
            var settings = ReadCacheFile();
            if (settings == null)
                return;

            lock (syncObj)
            {
                cachedSettings = settings;
                cacheFileRead = true;
            }

            SettingsReloaded?.Invoke(this, EventArgs.Empty);
        }

        private void CacheFileWatcherOnError(object sender, System.IO.ErrorEventArgs e)
        {
            var ex = e.GetException();
            logger.Error(LogEventCategory.Persistence, LogEventFunctionalArea.Settings, ex,
                "Error while watching the cached shared settings file: " + ex?.Message);
        }

        private void EnsureCacheFolder()
        {
            try
            {
                if (!fileOperations.DirectoryExists(Constants.LocalStorage.CacheFolder))
                    fileOperations.CreateDirectory(Constants.LocalStorage.CacheFolder);
            }
            catch (Exception ex)
            {
                logger.Error(LogEventCategory.Persistence, LogEventFunctionalArea.Settings, ex,
                    "Unable to create the cache folder " + Constants.LocalStorage.CacheFolder + ": " + ex.Message);
            }
        }
    }
}
