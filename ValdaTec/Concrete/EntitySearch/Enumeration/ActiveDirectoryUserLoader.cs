/*
 * Turns LDAP search results into ActiveDirectoryUser models and decides which directory entries
 * count as users worth tracking. Both public factory methods lead into
 * CreateAdUserObjectFromDirectoryObject. It reads the object GUID first, optionally pulls the
 * stored compromise record for that GUID, and runs IsEligibleUser. It then copies attributes,
 * email addresses and monitoring data onto the model before asking it to refresh its status. A
 * missing required attribute is reported to the supplied IAdAccessIssueStatusReporter and yields
 * null or false instead of an exception, while the doNotLoadLinkedRecords flag decides whether
 * compromise and monitoring payloads come from the directory or from the caller.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Threading;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch.Enumeration;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.EntitySearch;
using ValdaTec.Models.Ldap;
using ValdaTec.Models.Ldap.Filters;

namespace ValdaTec.Concrete.EntitySearch.Enumeration
{
    /// <summary>
    /// Holds no mutable state of its own; every call works only on its arguments and the injected
    /// providers.
    /// </summary>
    public class ActiveDirectoryUserLoader : IActiveDirectoryUserLoader
    {
        /// <summary>
        /// Used both for the GUID search and for reading the stored compromise and monitoring
        /// payloads.
        /// </summary>
        private readonly IAdDataAccessProvider adDataAccessProvider;
        /// <summary>
        /// The date provider, machine settings and license manager are only handed on to
        /// RefreshStatus when a user is built.
        /// </summary>
        private readonly IDateTimeProvider dateTimeProvider;
        private readonly IMachinePersistentSettings machinePersistentSettings;
        private readonly IGarsaviaLicenseManager licenseManager;

        public ActiveDirectoryUserLoader(IAdDataAccessProvider adDataAccessProvider, IDateTimeProvider dateTimeProvider,
            IMachinePersistentSettings machinePersistentSettings, IGarsaviaLicenseManager licenseManager)
        {
            this.adDataAccessProvider = adDataAccessProvider;
            this.dateTimeProvider = dateTimeProvider;
            this.machinePersistentSettings = machinePersistentSettings;
            this.licenseManager = licenseManager;
        }

        /// <summary>
        /// Generate a user item based on an ldap result item
        /// </summary>
        public ActiveDirectoryUser CreateUserItemFromLdapObject(LdapDirectoryObject obj, string policyId,
                                                                CompromiseTrackingItem compromiseData,
                                                                GarsaviaAdMonitoredUserData monitoredUserData,
                                                                SelmeRioSharedSettings settings, bool doNotLoadLinkedRecords,
                                                                IAdAccessIssueStatusReporter ldapObjectSkipper)
        {
            // A null directory object yields null without touching the reporter.
            if (obj == null) return null;

            // Linked records are read from the directory unless doNotLoadLinkedRecords is set, in
            // which case compromiseData and monitoredUserData are used exactly as passed.
            return CreateAdUserObjectFromDirectoryObject(obj, policyId, compromiseData, monitoredUserData, settings,
                doNotLoadLinkedRecords, ldapObjectSkipper);
        }

        public ActiveDirectoryUser CreateUserItemByNativeGuid(string nativeGuid, string policyId,
                                                              CompromiseTrackingItem compromiseData, 
                                                              SelmeRioSharedSettings settings,
                                                              IAdAccessIssueStatusReporter ldapObjectSkipper)
        {
            // The search covers the whole domain, starting at the default naming context with
            // subtree scope.
            string namingContext = adDataAccessProvider.GetDomainAttributes().DefaultNamingContext;

            LdapFilterBuilder lfb = new LdapFilterBuilder();
            // The stored guid string is reformatted by Utilities.GetReformattedObjectGuid before
            // being matched against objectGUID in the filter.
            lfb.AddCriterion("objectGUID", LdapFilterCriterionOperator.Equal,
                Utilities.GetReformattedObjectGuid(nativeGuid));

            // Only the attributes in AdUserRequiredAttributes are fetched, only the first match is
            // used, and the search cannot be cancelled.
            LdapDirectoryObject result =
                adDataAccessProvider.Search(namingContext, SearchScope.Subtree, lfb.Build(), Constants.AdAttribNames.AdUserRequiredAttributes, CancellationToken.None)
                                    .FirstOrDefault();

            // Passing null monitoring data with doNotLoadLinkedRecords false makes the builder
            // read both compromise and monitoring records itself; the result is null when nothing
            // matches or the entry is not eligible.
            return result != null
                       ? CreateAdUserObjectFromDirectoryObject(result, policyId, compromiseData, null, settings, false,
                           ldapObjectSkipper)
                       : null;
        }

        /// <summary>
        /// Checks run in the order objectClass, userAccountControl, sAMAccountName, objectGUID; the
        /// first one missing is reported and returns false, while an objectClass list without user
        /// returns false without a report.
        /// </summary>
        public bool IsEligibleUser(LdapDirectoryObject entry, CompromiseTrackingItem compromiseTrackingItem,
                                   IAdAccessIssueStatusReporter ldapObjectSkipper)
        {
            if (entry == null) return false;

            string[] objectClasses = entry.Attributes["objectClass"]?.Values?.Select(x => x.AsString()).ToArray();
            if (objectClasses == null)
            {
                ldapObjectSkipper.ReportSkippedObject(entry, "objectClass");
                return false;
            }

            // Class names are compared case-insensitively, so User also matches.
            if (!objectClasses.Contains("user", StringComparer.CurrentCultureIgnoreCase))
                return false;

            int? userAccountControl = entry.Attributes["userAccountControl"]?.Value?.AsInt32();
            if (userAccountControl == null)
            {
                ldapObjectSkipper.ReportSkippedObject(entry, "userAccountControl");
                return false;
            }

            string samAccountName = entry.Attributes["sAMAccountName"]?.Value?.AsString();
            if (String.IsNullOrWhiteSpace(samAccountName))
            {
                ldapObjectSkipper.ReportSkippedObject(entry, "sAMAccountName");
                return false;
            }

            string nativeGuid = entry.Attributes["objectGUID"]?.Value?.AsNativeGuid();
            Guid? objectGuid = entry.Attributes["objectGUID"]?.Value?.AsGuid();
            // Both the native string form and the Guid form must be readable, or the entry is
            // reported under objectGUID.
            if (String.IsNullOrWhiteSpace(nativeGuid) || !objectGuid.HasValue)
            {
                ldapObjectSkipper.ReportSkippedObject(entry, "objectGUID");
                return false;
            }

            // Want to skip over:
            //  - Inactive accounts
            //  - Exchange "Health Mailbox" accounts
            //  - Disabled accounts, unless we're already tracking those (and hence want to monitor them to see if they're reenabled)
            int uac = userAccountControl.Value;

            // Worked example: uac 512 passes unless the name is a health mailbox; uac 514 (512
            // plus bit 2, the bit this class also uses for IsActive) passes only when a compromise
            // tracking item is supplied; a value without bit 512, such as 2, always fails.
            return ((uac & 512) != 0) &&
                   !Utilities.IsHealthMailboxAccount(samAccountName) &&
                   (((uac & 2) == 0) || compromiseTrackingItem != null);
        }

        private ActiveDirectoryUser CreateAdUserObjectFromDirectoryObject(LdapDirectoryObject data, string policyId,
                                                                          CompromiseTrackingItem compromiseData,
                                                                          GarsaviaAdMonitoredUserData monitoredUserData,
                                                                          SelmeRioSharedSettings settings,
                                                                          bool doNotLoadLinkedRecords,
                                                                          IAdAccessIssueStatusReporter ldapObjectSkipper)
        {
            if (data == null) return null;

            // The GUID is read before the eligibility check because the compromise lookup is keyed
            // by it.
            string nativeGuid = data.Attributes["objectGUID"]?.Value?.AsNativeGuid();
            Guid? objectGuid = data.Attributes["objectGUID"]?.Value?.AsGuid();
            if (String.IsNullOrWhiteSpace(nativeGuid) || !objectGuid.HasValue)
            {
                ldapObjectSkipper.ReportSkippedObject(data, "objectGUID");
                return null;
            }

            // Compromise data has to be in place before IsEligibleUser, since a disabled account
            // is only eligible when it is already tracked; with doNotLoadLinkedRecords the
            // caller's item, possibly null, decides.
            if (!doNotLoadLinkedRecords)
            {
                compromiseData = ReadCompromisedUserDataIfMissing(nativeGuid, compromiseData);
            }

            if (!IsEligibleUser(data, compromiseData, ldapObjectSkipper))
                return null;

            // Read again here because IsEligibleUser returns only a bool, not the values it
            // checked.
            int? userAccountControl = data.Attributes["userAccountControl"]?.Value?.AsInt32();
            if (userAccountControl == null)
            {
                ldapObjectSkipper.ReportSkippedObject(data, "userAccountControl");
                return null;
            }

            string samAccountName = data.Attributes["sAMAccountName"]?.Value?.AsString();
            if (String.IsNullOrWhiteSpace(samAccountName))
            {
                ldapObjectSkipper.ReportSkippedObject(data, "sAMAccountName");
                return null;
            }

            int uac = userAccountControl.Value;
            // IsActive is true when bit 2 of userAccountControl is clear, and Groups falls back to
            // an empty array so it is never null.
            ActiveDirectoryUser result = new ActiveDirectoryUser
            {
                CompromiseData = compromiseData,
                DistinguishedName = data.DistinguishedName,
                NativeGuid = nativeGuid,
                ObjectGuid = objectGuid.Value,
                Username = samAccountName,
                Upn = data.Attributes["userPrincipalName"]?.Value?.AsString(),
                FirstName = data.Attributes["givenName"]?.Value?.AsString(),
                LastName = data.Attributes["sn"]?.Value?.AsString(),
                DisplayName = data.Attributes["displayName"]?.Value?.AsString(),
                IsActive = ((uac & 2) == 0),
                Groups = data.Attributes["memberOf"]?.Values?.Select(x => x.AsString()).ToArray() ?? new string[] { },
                EffectivePolicyId = policyId
            };
            result.PasswordNeverExpires = ((uac & 65536) != 0);
            // A missing whenCreated falls back to DateTime.MinValue and a missing computed expiry
            // to DateTime.MaxValue, while LastLogon stays null when absent.
            result.WhenCreated = data.Attributes["whenCreated"]?.Value?.AsDateTime() ?? DateTime.MinValue.ToUniversalTime();
            result.LastLogon = data.Attributes["lastLogonTimestamp"]?.Value?.AsDateTime();
            result.PasswordExpires = data.Attributes["msDS-UserPasswordExpiryTimeComputed"]?.Value?.AsDateTime() ??
                                     DateTime.MaxValue.ToUniversalTime();
            result.EmailAddresses = CollectEmailAddresses(data);
            // Email is the first collected address, so a mail value wins over proxy aliases, and
            // it is null when no address was found.
            result.Email = result.EmailAddresses.FirstOrDefault();

            // When linked records are loaded, monitoring data always ends up non-null because
            // ReadMonitoredUserData substitutes a blank record; otherwise the caller's value is
            // kept as-is.
            if (!doNotLoadLinkedRecords)
            {
                result.MonitoringData = ReadMonitoredUserData(result.NativeGuid);
            }
            else
            {
                result.MonitoringData = monitoredUserData;
            }

            // Called last, after every field including MonitoringData has been assigned.
            result.RefreshStatus(dateTimeProvider, settings, machinePersistentSettings, licenseManager);
            return result;
        }

        /// <summary>
        /// A non-null item from the caller is returned untouched; only a null one triggers a read
        /// from the per-user compromised container.
        /// </summary>
        private CompromiseTrackingItem ReadCompromisedUserDataIfMissing(string nativeGuid, CompromiseTrackingItem data)
        {
            if (data != null)
                return data;

            AdContainerId containerId = AdContainerId.GarsaviaCompromisedUser(nativeGuid);
            CompromiseTrackingItem result = adDataAccessProvider.ReadUrlPayload<CompromiseTrackingItem>(containerId.DistinguishedName.ToString());
            return result;
        }

        private GarsaviaAdMonitoredUserData ReadMonitoredUserData(string nativeGuid)
        {
            AdContainerId containerId = AdContainerId.GarsaviaMonitoredUser(nativeGuid);
            GarsaviaAdMonitoredUserData result =
                adDataAccessProvider.ReadUrlPayload<GarsaviaAdMonitoredUserData>(containerId.DistinguishedName.ToString());

            // When no payload is returned, a fresh record stamped with this guid is created, so
            // callers always get an object.
            if (result == null)
            {
                result = new GarsaviaAdMonitoredUserData();
                result.NativeGuid = nativeGuid;
            }

            return result;
        }

        /// <summary>
        /// Values of mail come first in the list, followed by proxyAddresses entries prefixed with
        /// lowercase smtp:, and duplicates are kept.
        /// </summary>
        private string[] CollectEmailAddresses(LdapDirectoryObject data)
        {
            List<string> addresses = new List<string>();

            // AD actually calls the primary email address "mail"...
            addresses.AddRange((data.Attributes["mail"]?.Values?.ToArray() ?? new ILdapDirectoryObjectAttributeValue[] { }).Select(x => x.AsString()));

            string[] other = (data.Attributes["proxyAddresses"]?.Values?.ToArray() ?? new ILdapDirectoryObjectAttributeValue[] { }).Select(x => x.AsString()).ToArray();
            foreach (string val in other)
            {
                // The prefix test is case-sensitive: smtp:alias contributes alias, while an entry
                // starting with SMTP: or any other prefix is skipped.
                if (val.StartsWith("smtp:"))
                {
                    // Removes the five prefix characters and any leading whitespace; an empty or
                    // blank remainder is dropped.
                    string address = val.Remove(0, 5).TrimStart();
                    if (!String.IsNullOrWhiteSpace(address))
                    {
                        addresses.Add(address);
                    }
                }
            }

            return addresses.ToArray();
        }
    }
}
