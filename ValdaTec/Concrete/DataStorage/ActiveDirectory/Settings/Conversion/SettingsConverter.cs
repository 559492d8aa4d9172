/*
 * Moves shared settings, stored as payloads in directory containers, between schema versions.
 * Upgrade looks for the version-5 root container first, then the version-4 container, then two
 * unversioned parent containers. The first one it finds is read, converted to the current model
 * and returned with the version it came from; the upgrade path writes nothing back. Downgrade
 * needs the root to exist and asks the server version checker which schema versions are in use. It
 * then rewrites each matching older container with the root's settings, converted down to that
 * container's stored version. Every conversion walks through each intermediate version one step at
 * a time via ConvertShared.
 */
using System;
using System.Linq;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.Conversion;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Settings;
using Newtonsoft.Json;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Settings.Conversion
{
    public class SettingsConverter : ISettingsConverter
    {
        private readonly ILoggerService loggerService;
        private readonly ISettingsModelConverterFactory converterFactory;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IAdServerVersionChecker serverVersionChecker;

        public SettingsConverter(ILoggerService loggerService,
            ISettingsModelConverterFactory converterFactory,
            IAdDataAccessProvider adDataAccessProvider,
            IAdServerVersionChecker serverVersionChecker)
        {
            this.loggerService = loggerService;
            this.converterFactory = converterFactory;
            this.adDataAccessProvider = adDataAccessProvider;
            this.serverVersionChecker = serverVersionChecker;
        }

        /// <summary>
        /// Never throws for failures inside the upgrade: TryUpgradeSharedSettings catches them and
        /// returns them inside the result.
        /// </summary>
        public SettingsUpgradeResult Upgrade()
        {
            return TryUpgradeSharedSettings();
        }

        /// <summary>
        /// Returns false only when the root container is missing or a step threw; it returns true
        /// even when no older container was rewritten.
        /// </summary>
        public bool Downgrade()
        {
            return TryDowngradeSharedSettings();
        }

        private bool TryDowngradeSharedSettings()
        {
            try
            {

                // These constants are repeated in TryUpgradeSharedSettings and must stay in step
                // with them, since both methods build the same container ids from them.
                const int currentDataSchemaVersion = 5;
                // With 5 and 4, the versioned loop below runs exactly once, for schema 4.
                const int oldestEnzoicDataSchema = 4;

                //root container ID should always be V5 (i.e. "current" for 3.x)
                var rootContainerId = AdContainerId.GarsaviaGlobalSettingsVersion(version: currentDataSchemaVersion);

                //containers without version numbers
                var enzoicParentContainerId = AdContainerId.Garsavia();
                var garriRexParentContainerId = AdContainerId.GarriRex();

                // The root holds the current-schema settings that every downgrade reads from, so
                // without it there is nothing to convert.
                if (!adDataAccessProvider.ObjectExists(rootContainerId.DistinguishedName))
                {
                    loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation,
                        "Current settings schema values do not exist, aborting.");
                    return false;
                }

                // A container is rewritten only if some server reports that schema version, so
                // containers for versions no server uses are left alone.
                var sDr = serverVersionChecker.CheckServerVersions();

                for (var schema = currentDataSchemaVersion - 1; schema >= oldestEnzoicDataSchema; schema--)
                {
                    if (sDr.Items.Any(x => x.SchemaVersion == schema))
                    {
                        var containerId = AdContainerId.GarsaviaGlobalSettingsVersion(version: schema);
                        loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation,
                            $"Checking for {containerId.DistinguishedName}");
                        
                        if (adDataAccessProvider.ObjectExists(containerId.DistinguishedName))
                        {
                            DowngradeSharedSettings(rootContainerId, containerId);
                        }
                    }
                }

                // Servers below version 4 are served by the unversioned Garsavia parent container.
                // The GarriRex check is nested here, which is harmless because version 0 already
                // satisfies the outer condition.
                if (sDr.Items.Any(x => x.SchemaVersion < oldestEnzoicDataSchema))
                {
                    loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation,
                        $"Checking for {enzoicParentContainerId.DistinguishedName}");
                        
                    if (adDataAccessProvider.ObjectExists(enzoicParentContainerId.DistinguishedName))
                    {
                        DowngradeSharedSettings(rootContainerId, enzoicParentContainerId);
                    }

                    if (sDr.Items.Any(x => x.SchemaVersion == 0))
                    {
                        loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation,
                            $"Checking for {garriRexParentContainerId.DistinguishedName}");
                        
                        if (adDataAccessProvider.ObjectExists(garriRexParentContainerId.DistinguishedName))
                        {
                            DowngradeSharedSettings(rootContainerId, garriRexParentContainerId);
                        }
                    }
                }

                // Reached even when no container matched or DowngradeSharedSettings skipped a
                // container after a null read.
                return true;
            }
            catch (Exception ex)
            {
                // Any exception lands here, including the unexpected-schema exception from
                // DowngradeSharedSettings. Containers already rewritten before the failure keep
                // their new contents.
                loggerService.Error(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation, ex,
                    $"Failed to downgrade existing settings: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// oldContainerId is the source that is read (the current-schema root), and containerId is
        /// the target that is overwritten. The target's own stored Version decides which older
        /// shape gets written.
        /// </summary>
        private void DowngradeSharedSettings(AdContainerId oldContainerId, AdContainerId containerId)
        {
            // Reading as the versioned base type only to learn the target's Version and
            // GarsaviaVersion; the full payload comes from the root.
            var currentSchema = adDataAccessProvider.ReadUrlPayload<SelmeRioSharedSettingsVersioned>(containerId.DistinguishedName);
            // This returns instead of throwing, so the caller carries on with the remaining
            // containers and can still report success.
            if (currentSchema == null)
            {
                loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation,
                    $"Unable to read existing settings version from {containerId.DistinguishedName} Aborting downgrade.");
                return;
            }

            SelmeRioSharedSettingsVersioned resultSettings;
            // Example: a target storing Version 3 gets the root read as the current model and
            // converted 5→4→3. Versions 0 and 1 both produce the V1 shape.
            switch (currentSchema.Version)
            {
                //1 includes schema identifier
                case 0:
                case 1:
                    resultSettings = ConvertSettingsBetweenVersions<SelmeRioSharedSettings, SelmeRioSharedSettingsV1>(oldContainerId,
                        ConvertSharedCurrentTo1);
                    break;
                case 2:
                    resultSettings = ConvertSettingsBetweenVersions<SelmeRioSharedSettings, SelmeRioSharedSettingsV2>(oldContainerId,
                        ConvertSharedCurrentTo2);
                    break;
                case 3:
                    resultSettings = ConvertSettingsBetweenVersions<SelmeRioSharedSettings, SelmeRioSharedSettingsV3>(oldContainerId,
                        ConvertSharedCurrentTo3);
                    break;
                case 4:
                    resultSettings = ConvertSettingsBetweenVersions<SelmeRioSharedSettings, SelmeRioSharedSettingsV4>(oldContainerId,
                        ConvertSharedCurrentTo4);
                    break;
                default:
                    // Caught by TryDowngradeSharedSettings, which logs it and returns false.
                    throw new ApplicationException($"Unexpected settings schema: {currentSchema.Version}");
            }

            // Null when the root could not be read, in which case the target keeps its existing
            // payload.
            if (resultSettings != null)
            {
                // Keeps the target's own GarsaviaVersion instead of the value carried over from
                // the root. The V1–V4 results are assigned to the versioned base type, so they
                // have this property.
                resultSettings.GarsaviaVersion = currentSchema.GarsaviaVersion;
                adDataAccessProvider.WriteUrlPayload(containerId.DistinguishedName, resultSettings);
            }
        }

#region downgrade conversion methods

        /// <summary>
        /// The order matters because each ConvertShared call resolves a converter for one adjacent
        /// pair of versions. Skipping a step would need a direct converter registered for that
        /// pair.
        /// </summary>
        private void ConvertSharedCurrentTo1(SelmeRioSharedSettings fromSettings,
            SelmeRioSharedSettingsV1 toSettings)
        {
            //quick-and-dirty - convert from current schema down to v1 sequentially
            var interim2 = new SelmeRioSharedSettingsV2();
            var interim3 = new SelmeRioSharedSettingsV3();
            var interim4 = new SelmeRioSharedSettingsV4();
            ConvertShared(fromSettings, interim4);
            ConvertShared(interim4, interim3);
            ConvertShared(interim3, interim2);
            ConvertShared(interim2, toSettings);
        }
        
        private void ConvertSharedCurrentTo2(SelmeRioSharedSettings fromSettings,
            SelmeRioSharedSettingsV2 toSettings)
        {
            //quick-and-dirty - convert from current schema down to v2 sequentially
            var interim3 = new SelmeRioSharedSettingsV3();
            var interim4 = new SelmeRioSharedSettingsV4();
            ConvertShared(fromSettings, interim4);
            ConvertShared(interim4, interim3);
            ConvertShared(interim3, toSettings);
        }
        
        private void ConvertSharedCurrentTo3(SelmeRioSharedSettings fromSettings,
            SelmeRioSharedSettingsV3 toSettings)
        {
            //quick-and-dirty - convert from current schema down to v3 sequentially
            var interim4 = new SelmeRioSharedSettingsV4();
            ConvertShared(fromSettings, interim4);
            ConvertShared(interim4, toSettings);
        }
        
        /// <summary>
        /// Adjacent versions, so one step is enough.
        /// </summary>
        private void ConvertSharedCurrentTo4(SelmeRioSharedSettings fromSettings,
            SelmeRioSharedSettingsV4 toSettings)
        {
            ConvertShared(fromSettings, toSettings);
        }

#endregion


        /// <summary>
        /// Checks run newest first and the first hit wins, so a newer container hides any older
        /// ones that still exist.
        /// </summary>
        private SettingsUpgradeResult TryUpgradeSharedSettings()
        {
            try
            {
                const int currentDataSchemaVersion = 5;
                const int oldestEnzoicDataSchema = 4;

                //root container ID should always be V5 (i.e. "current" for 3.x)
                var rootContainerId = AdContainerId.GarsaviaGlobalSettingsVersion(version: currentDataSchemaVersion);

                //containers without version numbers
                var enzoicParentContainerId = AdContainerId.Garsavia();
                var garriRexParentContainerId = AdContainerId.GarriRex();

                //(a) V5 (i.e. "current" for 3.x) containers already exist
                if (adDataAccessProvider.ObjectExists(rootContainerId.DistinguishedName))
                {
                    loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation,
                        "Current settings schema values exist - skipping data migration checks.");

                    //Pass back -1 as the "old" version number as a sentry value, as we have no idea what actual prior version was but it
                    //can't be what is represented by the current data schema.
                    return new SettingsUpgradeResult(-1, null, null);
                }


                //(b) versioned containers found in decreasing order
                for (var schema = currentDataSchemaVersion - 1; schema >= oldestEnzoicDataSchema; schema--)
                {
                    // Same id scheme as the downgrade loop; with the current constants only
                    // version 4 is tried.
                    var containerId = AdContainerId.GarsaviaGlobalSettingsVersion(version: schema);
                    loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation,
                        $"Checking for {containerId.DistinguishedName}");
                        
                    if (adDataAccessProvider.ObjectExists(containerId.DistinguishedName))
                    {
                        // Returns immediately; the unversioned containers are not checked once a
                        // versioned one exists.
                        return UpgradeSharedSettings(containerId);
                    }
                }


                //(c) unversioned containers under "Enzoic"
                loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation,
                    $"Checking for {enzoicParentContainerId.DistinguishedName}");

                // Checked before GarriRex, so when both parents exist only the Garsavia settings
                // are upgraded.
                if (adDataAccessProvider.ObjectExists(enzoicParentContainerId.DistinguishedName))
                {
                    return UpgradeSharedSettings(enzoicParentContainerId);
                }


                //(d) V0 (i.e. "unversioned") containers under "GarriRex"
                loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation,
                    $"Checking for {garriRexParentContainerId.DistinguishedName}");
                if (adDataAccessProvider.ObjectExists(garriRexParentContainerId.DistinguishedName))
                {
                    return UpgradeSharedSettings(garriRexParentContainerId);

                }

                //no matches, assume we've done this already...
                loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation,
                    "No old settings to migrate.");

                //Pass back -1 as the "old" version number as a sentry value, as we found no settings of any description, version-less or
                //otherwise.
                return new SettingsUpgradeResult(-1, null, null);
            }
            catch (Exception ex)
            {
                loggerService.Error(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation, ex,
                    $"Failed to upgrade existing settings: {ex.Message}");

                // The exception is returned in the result instead of being rethrown, with the same
                // -1 sentinel as the no-op cases.
                return new SettingsUpgradeResult(-1, null, ex);
            }
        }

        /// <summary>
        /// The payload is read twice: first as the versioned base type to pick the conversion, then
        /// again in full by ConvertSettingsBetweenVersions. If the first read is null, the result
        /// has old version 0 and null settings.
        /// </summary>
        private SettingsUpgradeResult UpgradeSharedSettings(AdContainerId oldContainerId)
        {
            SelmeRioSharedSettings resultSettings = null;
            var currentSchema = adDataAccessProvider.ReadUrlPayload<SelmeRioSharedSettingsVersioned>(oldContainerId.DistinguishedName);
            // Stays 0 when the payload is null, which makes an unreadable container look like
            // version 0.
            var oldVersion = 0;
            if (currentSchema != null)
            {
                switch (currentSchema.Version)
                {
                    //1 includes schema identifier
                    case 0:
                    case 1:
                        resultSettings = ConvertSettingsBetweenVersions<SelmeRioSharedSettingsV1, SelmeRioSharedSettings>(oldContainerId,
                            ConvertShared1ToCurrent);
                        // A stored Version of 1 is reported as 0 as well, so callers cannot tell
                        // versions 0 and 1 apart.
                        oldVersion = 0;
                        break;
                    case 2:
                        resultSettings = ConvertSettingsBetweenVersions<SelmeRioSharedSettingsV2, SelmeRioSharedSettings>(oldContainerId,
                            ConvertShared2ToCurrent);
                        oldVersion = 2;
                        break;
                    case 3:
                        resultSettings = ConvertSettingsBetweenVersions<SelmeRioSharedSettingsV3, SelmeRioSharedSettings>(oldContainerId,
                            ConvertShared3ToCurrent);
                        oldVersion = 3;
                        break;
                    case 4:
                        resultSettings = ConvertSettingsBetweenVersions<SelmeRioSharedSettingsV4, SelmeRioSharedSettings>(oldContainerId,
                            ConvertShared4ToCurrent);
                        oldVersion = 4;
                        break;
                    default:
                        // Caught by TryUpgradeSharedSettings and returned as a result with -1 and
                        // the exception.
                        throw new ApplicationException($"Unexpected settings schema: {currentSchema.Version}");
                }
            }

            // resultSettings is null if the container disappeared or read as null between the two
            // reads.
            return new SettingsUpgradeResult(oldVersion, resultSettings, null);
        }

#region upgrade conversion methods
        /// <summary>
        /// Each stage fills a freshly created intermediate, e.g. V1 → V2 → V3 → V4 → current, with
        /// one converter lookup per arrow.
        /// </summary>
        private void ConvertShared1ToCurrent(SelmeRioSharedSettingsV1 fromSettings,
            SelmeRioSharedSettings toSettings)
        {
            //quick-and-dirty - convert from v1 schema to current schema sequentially
            var interim2 = new SelmeRioSharedSettingsV2();
            var interim3 = new SelmeRioSharedSettingsV3();
            var interim4 = new SelmeRioSharedSettingsV4();
            ConvertShared(fromSettings, interim2);
            ConvertShared(interim2, interim3);
            ConvertShared(interim3, interim4);
            ConvertShared(interim4, toSettings);
        }
        
        private void ConvertShared2ToCurrent(SelmeRioSharedSettingsV2 fromSettings,
            SelmeRioSharedSettings toSettings)
        {
            //quick-and-dirty - convert from v2 schema to current schema sequentially
            var interim3 = new SelmeRioSharedSettingsV3();
            var interim4 = new SelmeRioSharedSettingsV4();
            ConvertShared(fromSettings, interim3);
            ConvertShared(interim3, interim4);
            ConvertShared(interim4, toSettings);
        }
        
        private void ConvertShared3ToCurrent(SelmeRioSharedSettingsV3 fromSettings,
            SelmeRioSharedSettings toSettings)
        {
            //quick-and-dirty - convert from v3 schema to current schema sequentially
            var interim4 = new SelmeRioSharedSettingsV4();
            ConvertShared(fromSettings, interim4);
            ConvertShared(interim4, toSettings);
        }
        
        private void ConvertShared4ToCurrent(SelmeRioSharedSettingsV4 fromSettings,
            SelmeRioSharedSettings toSettings)
        {
            ConvertShared(fromSettings, toSettings);
        }

#endregion

        /// <summary>
        /// The converter fills the toSettings instance it is given rather than returning a new one,
        /// which is why callers create the intermediates up front. The JSON for the debug message
        /// is built before Debug is called, so both objects are serialised on every step.
        /// </summary>
        private void ConvertShared<TFrom, TTo>(TFrom fromSettings,
            TTo toSettings)
            where TFrom : class, new()
            where TTo : class, new()
        {
            // A new converter is resolved on every call and is not cached.
            var converter = converterFactory.Create<TFrom, TTo>();
            converter.Convert(fromSettings, toSettings);
            loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation,
                $"Settings Conversion FROM {typeof(TFrom).Name}:" + Environment.NewLine +
                $"{JsonConvert.SerializeObject(fromSettings, JsonHelpers.GetSerializerSettings(Formatting.Indented))}" + Environment.NewLine +
                Environment.NewLine +
                $"TO {typeof(TTo).Name}:" + Environment.NewLine +
                $"{JsonConvert.SerializeObject(toSettings, JsonHelpers.GetSerializerSettings(Formatting.Indented))}");
        }

        /// <summary>
        /// Returns a new TTo filled by schemaConvertAction, or null (the class default) when the
        /// container is missing or its payload reads as null. Callers treat null as "nothing to
        /// write" or "nothing migrated".
        /// </summary>
        private TTo ConvertSettingsBetweenVersions<TFrom, TTo>(AdContainerId fromContainer,
            Action<TFrom, TTo> schemaConvertAction)
            where TFrom : class, new()
            where TTo : class, new()
        {
            loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation,
                "Checking for settings to migrate...");

            if (adDataAccessProvider.ObjectExists(fromContainer.DistinguishedName))
            {
                loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation,
                    "Attempting to read existing settings...");

                var fromSettings = adDataAccessProvider.ReadUrlPayload<TFrom>(fromContainer.DistinguishedName);

                if (fromSettings != null)
                {
                    loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation,
                        "Got existing settings, attempting to convert schema...");

                    // The new() constraint is what allows an empty target to be created here
                    // before the action populates it.
                    TTo toSettings = new TTo();
                    schemaConvertAction(fromSettings, toSettings);
                    return toSettings;
                }
            }

            loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation,
                "Nothing to migrate.");

            return default(TTo);
        }
    }
}
