using System;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.Logging;
using Newtonsoft.Json;

namespace ValdaTec.Concrete.DataStorage
{
    /// <summary>
    /// Reads the composite settings: the shared settings from AD, this machine's local settings and the logging
    /// configuration file.
    /// </summary>
    public class ReadonlyCompositeSettingsProvider : IReadonlyCompositeSettingsProvider
    {
        public ReadonlyCompositeSettingsProvider(IReadOnlySharedSettingsProvider readOnlySharedSettingsProvider,
            IMachinePersistentSettings machineSettingsPersist, IFileOperations fileOperations)
        {
            ReadOnlySharedSettingsProvider = readOnlySharedSettingsProvider;
            MachineSettingsPersist = machineSettingsPersist;
            FileOperations = fileOperations;
        }

        protected IReadOnlySharedSettingsProvider ReadOnlySharedSettingsProvider { get; }
        protected IMachinePersistentSettings MachineSettingsPersist { get; }
        protected IFileOperations FileOperations { get; }

        public string CurrentDomainDnsName => ReadOnlySharedSettingsProvider.CurrentDomainDnsName;

        public GarsaviaAdCurrentDelegate LoadCurrentDelegateData()
        {
            return ReadOnlySharedSettingsProvider.LoadCurrentDelegateData();
        }

        public SelmeRioCompositeSettings Load(string domain = null)
        {
            return LoadInternal(domain);
        }

        public IRestClientSettings LoadRestSettings(SelmeRioCompositeSettings existingSettings = null)
        {
            return new RestClientSettings(existingSettings ?? LoadInternal());
        }

        /// <summary>
        /// Loads the composite settings. SharedSettings is null when the shared settings cannot be read from AD.
        /// </summary>
        /// <param name="domain">Domain whose shared settings are read; null for this machine's domain.</param>
        /// <param name="noCache">Read the shared settings from AD, bypassing the read cache.</param>
        protected SelmeRioCompositeSettings LoadInternal(string domain = null, bool noCache = false)
        {
            SelmeRioSharedSettings sharedSettings = noCache
                ? ReadOnlySharedSettingsProvider.LoadForDomainWithoutCache(domain)
                : ReadOnlySharedSettingsProvider.Load(domain);

            return new SelmeRioCompositeSettings(
                sharedSettings,
                MachineSettingsPersist.LocalSettings ?? new Models.DataStorage.Local.Settings.SelmeRioLocalSettings(),
                LoadLoggingConfig());
        }

        private GarsaviaLoggingConfig LoadLoggingConfig()
        {
            try
            {
                if (FileOperations.FileExists(Constants.LocalStorage.LoggingConfigFile))
                {
                    var json = FileOperations.ReadAllText(Constants.LocalStorage.LoggingConfigFile);
                    var config = JsonConvert.DeserializeObject<GarsaviaLoggingConfig>(json, JsonHelpers.GetSerializerSettings());
                    if (config != null)
                    {
                        return config;
                    }
                }
            }
            catch (Exception)
            {
                // an unreadable file means the defaults apply
            }

            return new GarsaviaLoggingConfig { Verbosity = Constants.DefaultLogVerbosity };
        }
    }
}
