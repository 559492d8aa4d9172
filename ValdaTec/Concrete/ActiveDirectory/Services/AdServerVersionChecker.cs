/*
 * Reports each server registered under the Garsavia servers container in Active Directory: its
 * name, OS version, product version and schema version. The whole result is looked up in the data
 * cache under one fixed key, with the internal scan supplied for a miss and the lifetime taken
 * from the caching policy. The scan reads the shared versioned settings first, then each server's
 * payload. When a server reports major version 0, it falls back to the settings' version and
 * derives a schema version from it, or else uses the settings' own version number. Any exception
 * empties the list, so the caller receives a result with no servers.
 */
using System;
using System.Collections.Generic;

using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.Ldap;


namespace ValdaTec.Concrete.ActiveDirectory.Services
{
    using ValdaTec.Abstract;
    using ValdaTec.Abstract.ActiveDirectory.Services;
    using ValdaTec.Abstract.DataStorage;
    using ValdaTec.Abstract.DataStorage.Local;
    using ValdaTec.Models.DataStorage.ActiveDirectory;

    public class AdServerVersionChecker : IAdServerVersionChecker
    {
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly ILoggerService loggerService;
        private readonly IDataCache cache;
        private readonly IDataCachingPolicy cachingPolicy;

        public AdServerVersionChecker(IAdDataAccessProvider adDataAccessProvider, ILoggerService loggerService, IDataCache cache, IDataCachingPolicy cachingPolicy)
        {
            this.adDataAccessProvider = adDataAccessProvider;
            this.loggerService = loggerService;
            this.cache = cache;
            this.cachingPolicy = cachingPolicy;
        }

        public AdServerVersionCheckResult CheckServerVersions()
        {
            // The key is the method name, so one cached result covers all servers in the domain.
            const string cacheKey = nameof(CheckServerVersions);

            AdServerVersionCheckResult returnObject = cache
                .GetItemInsertIfMiss(cacheKey, CheckServerVersionsInternal,
                    cachingPolicy.GetServerVersions);

            return returnObject;
        }


        private AdServerVersionCheckResult CheckServerVersionsInternal()
        {
            List<AdServerVersionCheckResultItem> serverResults = new List<AdServerVersionCheckResultItem>();

            try
            {
                // These defaults apply when no versioned settings are stored: an empty version and
                // schema 0.
                SelmeRioVersion settingVersion = new SelmeRioVersion();
                int settingAssemblySchemaVersion = 0;

                //Individual Settings Override (2.7+)
                string settingsDn = AdContainerId.Garsavia().DistinguishedName.ToString();
                SelmeRioSharedSettingsVersioned versionedSettings = this.adDataAccessProvider
                    .ReadUrlPayload<SelmeRioSharedSettingsVersioned>(settingsDn);

                if (versionedSettings != null)
                {              
                    // A null GarsaviaVersion still leaves a non-null version for the fallback
                    // below.
                    settingVersion = versionedSettings.GarsaviaVersion ?? new SelmeRioVersion();
                    settingAssemblySchemaVersion = versionedSettings.Version;
                }

                string serversDn = AdContainerId.GarsaviaServers().DistinguishedName.ToString();

                var serverReadings = this.adDataAccessProvider
                    .ReadChildUrlPayloads<GarsaviaAdServer>(serversDn, 0);

                foreach (GarsaviaAdServer server in serverReadings)
                {
                    // Blank names or OS versions appear as "Not Reported" in both the log line and
                    // the result item.
                    string displayServerName = string.IsNullOrWhiteSpace(server.ServerName) ? "Not Reported" : server.ServerName;
                    string displayOsVersion = string.IsNullOrWhiteSpace(server.ServerOsVersion) ? "Not Reported" : server.ServerOsVersion;

                    SelmeRioVersion displayVersion = new SelmeRioVersion(server.SelmeRioVersion);
                    int displaySchemaVersion = server.SchemaCompatibility;

                    // Major 0 means the server gave no usable version, so the settings version
                    // stands in. For example, settings version 2.5 gives schema 2, while with 3.4
                    // the helper returns 0 and the settings' Version number is used.
                    if (displayVersion.Major == 0)
                    {
                        displayVersion = settingVersion;

                        displaySchemaVersion = GetSettingsSchemaVersionOld(displayVersion);

                        if (displaySchemaVersion == 0)
                        {
                            displaySchemaVersion = settingAssemblySchemaVersion;
                        }
                    }

                    loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.VersionDetection,
                        $"Detected Server {displayServerName} - ({displayOsVersion}) Version: {displayVersion} {displaySchemaVersion}");

                    serverResults.Add(new AdServerVersionCheckResultItem(displayServerName, displayOsVersion, displayVersion, displaySchemaVersion));
                }
            }
            catch (Exception ex)
            {
                // Servers read before the failure are discarded, so the result never holds a
                // partial scan.
                serverResults.Clear();

                loggerService.Error(LogEventCategory.LDAP, LogEventFunctionalArea.VersionDetection,
                    ex, $"Failed to check for versions of Enzoic for Active Directory on domain: {ex.Message}");
            }

            AdServerVersionCheckResult returnObject = new AdServerVersionCheckResult(serverResults);
            return returnObject;
        }


        /// <summary>
        /// Maps older product versions to schema numbers: 2.0 to 2.6 give 2, and 2.7 to 3.1 give 3.
        /// Anything else, including 1.x and 3.2 or later, gives 0, which tells the caller to use
        /// the settings value.
        /// </summary>
        private static int GetSettingsSchemaVersionOld(SelmeRioVersion enzoicVersion)
        {
            if (enzoicVersion.Major == 2 && enzoicVersion.Minor < 7)
            {
                return 2;
            }
            else if ((enzoicVersion.Major == 2 && enzoicVersion.Minor >= 7) || (enzoicVersion.Major == 3 && enzoicVersion.Minor < 2))
            {
                return 3;
            }

            return 0;
        }
    }
}
