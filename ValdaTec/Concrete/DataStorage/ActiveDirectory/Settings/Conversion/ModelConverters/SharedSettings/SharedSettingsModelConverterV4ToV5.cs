/*
 * Converts version 4 shared settings into the current shared-settings model, where monitoring and
 * password-policy options live on a default monitoring policy instead of at the top level.
 * Monitored users, groups and containers are re-identified by their directory native GUID. Each
 * stored LDAP path is looked up through the directory access provider, and entries without a GUID
 * are dropped and logged. When the old EnforceForAllUsers flag is set, the default policy's Groups
 * list is instead set to the Domain Users group found by the entity finder. An access-issue
 * reporter made per call is begun before the conversion and ended after it, so skipped directory
 * objects are reported under the schema-converter source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.Conversion;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.EntitySearch;
using ValdaTec.Models.Ldap;
using Newtonsoft.Json.Linq;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Settings.Conversion.ModelConverters.SharedSettings
{
    public class SharedSettingsModelConverterV4ToV5 : ISettingsModelConverter<SelmeRioSharedSettingsV4, SelmeRioSharedSettings>
    {
        /// <summary>
        /// Receives the warnings for entries that cannot be resolved.
        /// </summary>
        private readonly ILoggerService loggerService;
        /// <summary>
        /// Resolves the Domain Users group by name when EnforceForAllUsers is set.
        /// </summary>
        private readonly IEntityFinder entityFinder;
        /// <summary>
        /// Fetches directory objects by distinguished name so their objectGUID can be read.
        /// </summary>
        private readonly IAdDataAccessProvider adDataAccessProvider;
        /// <summary>
        /// Called once per Convert, so each conversion gets its own reporter whose Begin and End
        /// bracket that run.
        /// </summary>
        private readonly Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory;

        public SharedSettingsModelConverterV4ToV5(
            ILoggerService loggerService,
            IEntityFinder entityFinder,
            IAdDataAccessProvider adDataAccessProvider,
            Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory)
        {
            this.loggerService = loggerService;
            this.entityFinder = entityFinder;
            this.adDataAccessProvider = adDataAccessProvider;
            this.adAccessIssueStatusReporterFactory = adAccessIssueStatusReporterFactory;
        }

        /// <summary>
        /// Begins the reporter and copies the top-level values. It then moves the per-policy values
        /// onto the default monitoring policy. The reporter is ended in finally, so it is closed
        /// even when a lookup or copy throws.
        /// </summary>
        public void Convert(SelmeRioSharedSettingsV4 fromSettings, SelmeRioSharedSettings toSettings)
        {
            IAdAccessIssueStatusReporter ldapObjectSkipper = adAccessIssueStatusReporterFactory();

            // Begin must come before any GetNativeGuidForEntity call, because skipped objects are
            // reported to this reporter while it is open.
            ldapObjectSkipper.Begin(AdAccessSource.SchemaConverter);

            try
            {
                toSettings.ApiKey = fromSettings.ApiKey;
                
                toSettings.InitialSetupComplete = fromSettings.InitialSetupComplete;

                toSettings.InitialScanComplete = fromSettings.InitialScanComplete;

                toSettings.General.NetworkTimeout = fromSettings.General.NetworkTimeout;
                toSettings.General.NistComplianceSelected = fromSettings.General.NistComplianceSelected;
                // The delegate server id moves from PasswordMonitoring into General.
                toSettings.General.DelegateServerMachineId = fromSettings.PasswordMonitoring.DelegateServerMachineId;

                toSettings.Administration.AdministrativeNotificationEmailAddresses =
                    fromSettings.Administration.AdministrativeNotificationEmailAddresses.ToArray();

                toSettings.Administration.PeriodicSummaryEmail.Enabled = fromSettings.Administration.PeriodicSummaryEmail.Enabled;
                toSettings.Administration.PeriodicSummaryEmail.Schedule = fromSettings.Administration.PeriodicSummaryEmail.Schedule;

                toSettings.Client.DisableGarsaviaCredentialProvider = fromSettings.Client.DisableGarsaviaCredentialProvider;
                                
                toSettings.CustomPasswordDictionary.Enabled = fromSettings.CustomPasswordDictionary.Enabled;

                toSettings.CustomPasswordDictionary.DictionaryEntries =
                    fromSettings.CustomPasswordDictionary.DictionaryEntries.ToArray();

                // The target must already contain a policy flagged IsDefault. If none does, First
                // throws InvalidOperationException, and the finally block still ends the reporter.
                SelmeRioSharedSettingsV5.MonitoringPolicy defaultMonitoringPolicy =
                    toSettings.GetAllMonitoringPoliciesForConversionOperations().First(p => p.IsDefault);

                defaultMonitoringPolicy.MonitoredUsers.DisableRecursiveChecks =
                    fromSettings.MonitoredUsers.DisableRecursiveChecks;

                // EnforceForAllUsers has no direct counterpart, so it is expressed as monitoring
                // the Domain Users group. In this branch the old Users, ContainersOUs and Groups
                // lists are not carried over.
                if (fromSettings.MonitoredUsers.EnforceForAllUsers)
                {
                    EntityLookUpResult domainUsersGroup = entityFinder.LookupGroup("Domain Users");

                    // A null lookup result and a blank GUID both lead to the warning branch, which
                    // leaves the default policy's Groups as it was.
                    if (!string.IsNullOrWhiteSpace(domainUsersGroup?.NativeGuid))
                    {
                        defaultMonitoringPolicy.MonitoredUsers.Groups = new List<ActiveDirectoryPath>
                        {
                            new ActiveDirectoryPath
                            {
                                NativeGuid = domainUsersGroup.NativeGuid,
                                DisplayName = domainUsersGroup.Name
                            }
                        }.ToArray();
                    }
                    else
                    {
                        loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation,
                            "Unable to convert V4 EnforceForAllUsers to V5 Monitor Domain Users group: Group not found.");
                    }
                }
                else
                {
                    // Each path is resolved to a native GUID with one directory lookup, and
                    // entries whose lookup yields null or blank are filtered out. For example,
                    // three stored users with one no longer in the directory become two entries.
                    // ToArray runs the lookups immediately, inside the try, while the reporter is
                    // still open.
                    defaultMonitoringPolicy.MonitoredUsers.Users = fromSettings.MonitoredUsers.Users.Select(
                        x => new ActiveDirectoryPath
                        {
                            NativeGuid = GetNativeGuidForEntity(x.Path, ldapObjectSkipper),
                            DisplayName = x.DisplayName
                        }).Where(x => !string.IsNullOrWhiteSpace(x.NativeGuid)).ToArray();
                
                    defaultMonitoringPolicy.MonitoredUsers.ContainersOUs = fromSettings.MonitoredUsers.ContainersOUs.Select(
                        x => new ActiveDirectoryPath
                        {
                            NativeGuid = GetNativeGuidForEntity(x.Path, ldapObjectSkipper),
                            DisplayName = x.DisplayName
                        }).Where(x => !string.IsNullOrWhiteSpace(x.NativeGuid)).ToArray();

                
                    defaultMonitoringPolicy.MonitoredUsers.Groups = fromSettings.MonitoredUsers.Groups.Select(
                        x => new ActiveDirectoryPath
                        {
                            NativeGuid = GetNativeGuidForEntity(x.Path, ldapObjectSkipper),
                            DisplayName = x.DisplayName
                        }).Where(x => !string.IsNullOrWhiteSpace(x.NativeGuid)).ToArray(); 
                }
                
                // Monitoring and password-policy values move from the top level onto the default
                // policy unchanged.
                defaultMonitoringPolicy.PasswordMonitoring.MonitoringEnabled =
                    fromSettings.PasswordMonitoring.MonitoringEnabled;

                defaultMonitoringPolicy.PasswordMonitoring.NotifyAccountUser =
                    fromSettings.PasswordMonitoring.NotifyAccountUser;

                defaultMonitoringPolicy.PasswordMonitoring.RemediationAction =
                    fromSettings.PasswordMonitoring.RemediationAction;

                defaultMonitoringPolicy.PasswordMonitoring.RemediationDelay =
                    fromSettings.PasswordMonitoring.RemediationDelay;

                defaultMonitoringPolicy.PasswordPolicy.EnforceOnPasswordReset =
                    fromSettings.PasswordPolicy.EnforceOnPasswordReset;

                defaultMonitoringPolicy.PasswordPolicy.ExposedPasswordsOnly =
                    fromSettings.PasswordPolicy.ExposedPasswordsOnly;

                defaultMonitoringPolicy.PasswordPolicy.FuzzyPasswordMatching =
                    fromSettings.PasswordPolicy.FuzzyPasswordMatching;

                defaultMonitoringPolicy.PasswordPolicy.RootPasswordDetection =
                    fromSettings.PasswordPolicy.RootPasswordDetection;

                defaultMonitoringPolicy.PasswordPolicy.PasswordSimilarityBlockingPolicy.Enabled =
                    fromSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.Enabled;

                defaultMonitoringPolicy.PasswordPolicy.PasswordSimilarityBlockingPolicy.MinimumRequiredDistance =
                    fromSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.MinimumRequiredDistance;

                defaultMonitoringPolicy.PasswordPolicy.PasswordSimilarityBlockingPolicy.NormalizePasswordFirst =
                    fromSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.NormalizePasswordFirst;

                defaultMonitoringPolicy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserDisplayName =
                    fromSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserDisplayName;

                defaultMonitoringPolicy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserEmail =
                    fromSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserEmail;

                defaultMonitoringPolicy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserName =
                    fromSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserName;
            }
            finally
            {
                ldapObjectSkipper.End();
            }
        }

        /// <summary>
        /// Returns the object's native GUID for an LDAP path, or null when the object is missing or
        /// its objectGUID gives no value. The Where filters in Convert drop the null results.
        /// </summary>
        private string GetNativeGuidForEntity(string ldapPath, IAdAccessIssueStatusReporter ldapObjectSkipper)
        {
            // The path goes through DistinguishedName.Create and back to a string before the
            // lookup, and only objectGUID is requested.
            LdapDirectoryObject ldapDirectoryObject =
                adDataAccessProvider.GetObjectByDn(DistinguishedName.Create(ldapPath).ToString(), new[]
                {
                    "objectGUID"
                });

            if (ldapDirectoryObject != null)
            {
                // A null attribute or a null value yields null here instead of a dereference
                // error.
                string nativeGuid = ldapDirectoryObject.Attributes["objectGUID"]?.Value?.AsNativeGuid();

                if (!string.IsNullOrWhiteSpace(nativeGuid))
                {                    
                    return nativeGuid;
                }
                
                // An object that exists but yields no GUID is reported as skipped for objectGUID.
                // It then falls through to the same warning as a missing object.
                ldapObjectSkipper.ReportSkippedObject(ldapDirectoryObject, new[] { "objectGUID" });
            }

            // Reached both for a missing object and for one without a GUID; the message names the
            // converter type and the path.
            loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation,
                $"[{GetType().Name}] Entity \"{ldapPath}\" does not exist, and cannot be monitored.");

            return null;
        }
    }
}
