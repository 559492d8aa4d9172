/*
 * Applies remediation to user accounts flagged as compromised: disabling the account, forcing a
 * password change at next logon, and writing a compromise tracking record into the directory.
 * Every public entry point first resolves the account through ExecuteForUser, which returns false
 * when the lookup finds nothing. The record variants share CreateCompromiseTrackingRecord, which
 * writes at most one record per account GUID; the immediate variants also apply the disable or
 * force-change action just before writing. Attribute changes read userAccountControl and related
 * attributes, check that the object is a person, and write back only when a change is needed.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.EntitySearch;
using ValdaTec.Models.Ldap;
using ValdaTec.Models.PolicyEnforcement;

namespace ValdaTec.Concrete.PolicyEnforcement
{
	public class RemediationProvider : IRemediationProvider
	{
		private readonly ILoggerService loggerService;
		private readonly IAdDataAccessProvider adDataAccessProvider;
		private readonly IAdTemporaryStorageProvider temporaryStorageProvider;
		private readonly IDateTimeProvider dateTimeProvider;
		private readonly IEntityFinder entityFinder;

		public RemediationProvider(
			ILoggerService loggerService,
			IAdDataAccessProvider adDataAccessProvider,
			IAdTemporaryStorageProvider temporaryStorageProvider,
			IDateTimeProvider dateTimeProvider,
			IEntityFinder entityFinder)
		{
			this.loggerService = loggerService;
			this.adDataAccessProvider = adDataAccessProvider;
			this.temporaryStorageProvider = temporaryStorageProvider;
			this.dateTimeProvider = dateTimeProvider;
			this.entityFinder = entityFinder;
		}
		
		/// <summary>
		/// Returns false when the account is not found, is not a person object, or is already
		/// disabled.
		/// </summary>
		public bool DisableUserAccount(string compromisedAccountName)
		{
			return ExecuteForUser(compromisedAccountName, lookupResult => DisableUserAccount(lookupResult));
		}
		
		public bool ForcePasswordChangeOnUserAccount(string compromisedAccountName)
		{
			return ExecuteForUser(compromisedAccountName, lookupResult => ForcePasswordChangeOnUserAccount(lookupResult));
		}
		
		/// <summary>
		/// Passes a delay of 0 together with the disable action. The action runs only if no
		/// tracking record exists yet for the account.
		/// </summary>
		public bool CreateCompromiseTrackingRecordImmediateDisableAccount(string compromisedAccountName, string compromisedAccountEmail, bool notifyAffectedUser, CompromiseAlertType alertType, string policyId, string policyName, IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> rejectionReasons)
		{
			return CreateCompromiseTrackingRecord(compromisedAccountName, compromisedAccountEmail, alertType, RemediationActionType.DisableAccount, 0, notifyAffectedUser, policyId, policyName, rejectionReasons, DisableUserAccount);
		}

		public bool CreateCompromiseTrackingRecordImmediateForcePasswordChange(string compromisedAccountName, string compromisedAccountEmail, bool notifyAffectedUser, CompromiseAlertType alertType, string policyId, string policyName, IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> rejectionReasons)
		{
			return CreateCompromiseTrackingRecord(compromisedAccountName, compromisedAccountEmail, alertType, RemediationActionType.ForcePasswordChangeOnLogin, 0, notifyAffectedUser, policyId, policyName, rejectionReasons, ForcePasswordChangeOnUserAccount);
		}

		/// <summary>
		/// No immediate action is passed here; the given actionType and actionDelay are only stored
		/// in the record.
		/// </summary>
		public bool CreateCompromiseTrackingRecordDelayed(string compromisedAccountName, string compromisedAccountEmail, RemediationActionType actionType, int actionDelay, bool notifyAffectedUser, CompromiseAlertType alertType, string policyId, string policyName, IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> rejectionReasons)
		{
			return CreateCompromiseTrackingRecord(compromisedAccountName, compromisedAccountEmail, alertType, actionType, actionDelay, notifyAffectedUser, policyId, policyName, rejectionReasons);
		}

		public bool CreateCompromiseTrackingRecordNotifyOnly(string compromisedAccountName, string compromisedAccountEmail, bool notifyAffectedUser, CompromiseAlertType alertType, string policyId, string policyName, IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> rejectionReasons)
		{
			return CreateCompromiseTrackingRecord(compromisedAccountName, compromisedAccountEmail, alertType, RemediationActionType.NotifyOnly, 0, notifyAffectedUser, policyId, policyName, rejectionReasons);
		}
		
		private bool DisableUserAccount(EntityLookUpResult lookupResult)
		{
			loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $"Disabling User account {lookupResult.SamAccountName}.");
			// The looked-up DN is passed through DistinguishedName.Create and back to a string
			// before it is used as the target of the directory read and write.
			return DisableUserAccountInternal(DistinguishedName.Create(lookupResult.DistinguishedName).ToString());
		}
		
		private bool ForcePasswordChangeOnUserAccount(EntityLookUpResult lookupResult)
		{
			loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $"Forcing password change on User account {lookupResult.SamAccountName}.");
			return ForcePasswordChangeOnUserAccountInternal(DistinguishedName.Create(lookupResult.DistinguishedName).ToString());
		}
		
		/// <summary>
		/// Returns true only when a new record is written. If a record container already exists for
		/// the account's GUID, it returns false without running immediateActionFunc, so repeated
		/// detections neither repeat the action nor overwrite the first record.
		/// </summary>
		private bool CreateCompromiseTrackingRecord(
			string compromisedAccountName,
			string compromisedAccountEmail,
			CompromiseAlertType alertType,
			RemediationActionType actionType,
			int actionDelay,
			bool notifyAffectedUser,
			string policyId,
			string policyName,
			IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> rejectionReasons,
			Func<EntityLookUpResult, bool> immediateActionFunc = null)
		{
			return ExecuteForUser(compromisedAccountName,
				lookupResult =>
				{
					var container = AdContainerId.GarsaviaCompromisedUser(lookupResult.NativeGuid);
					if (!adDataAccessProvider.ObjectExists(container.DistinguishedName.ToString()))
					{
						// The action's own result is ignored, and the action runs before the
						// record is stored. If the allocation or the write below throws, the
						// account change has already been applied.
						immediateActionFunc?.Invoke(lookupResult);

						// Remediated is true for every action type that IsDelayedRemediation does
						// not mark as delayed, so immediate and notify-only records start out as
						// remediated. CompromiseDetectedAt comes from the injected clock.
						var item = new CompromiseTrackingItem
						{
							AccountGuid = lookupResult.NativeGuid,
							AccountName = lookupResult.SamAccountName,
							AccountEmail = compromisedAccountEmail,
							ActionTaken = actionType,
							CompromiseDetectedAt = dateTimeProvider.Now,
							DelayHours = actionDelay,
							NotifyAffectedUser = notifyAffectedUser,
							CompromiseType = alertType,
							EffectivePolicyId = policyId,
							EffectivePolicyName = policyName,
							Remediated = !actionType.IsDelayedRemediation(),
							RejectionReasons = rejectionReasons
						};
						// Allocation comes before the payload write, the same order the policy
						// caching code uses when a container is missing.
						temporaryStorageProvider.AllocateSpecifiedContainer(container.DistinguishedName.ToString());
						adDataAccessProvider.WriteUrlPayload(container.DistinguishedName.ToString(), item);
						return true;
					}

					return false;
				});
					
		}

		private bool ExecuteForUser(string accountName, Func<EntityLookUpResult, bool> func)
		{
			// Looks up the user by account name alone, with false as the second argument. A null
			// result short-circuits to false without invoking func.
			var lookupResult = entityFinder.LookupUser(accountName, false);
			if (lookupResult != null)
			{
				return func.Invoke(lookupResult);
			}

			return false;
		}

		private bool DisableUserAccountInternal(string ldapQuery)
		{
			loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, GetType().Name + ".DisableUserAccountInternal - " + ldapQuery);
			var foundUser = adDataAccessProvider.GetObjectByDn(ldapQuery, new[] { "objectCategory", "userAccountControl" });
			if (foundUser != null)
			{
				// Only objects whose objectCategory begins with the Person schema prefix, compared
				// case-insensitively, are changed. A missing attribute gives null and is treated
				// as not a user.
				var isUser = foundUser.Attributes["objectCategory"]?.Value?.AsString()?.StartsWith("CN=Person,CN=Schema,CN=Configuration,", StringComparison.CurrentCultureIgnoreCase);
				if (isUser == true)
				{
					// A missing userAccountControl is read as 0, in which case the write below
					// sets only the disable bit.
					var userAccountControl = foundUser.Attributes["userAccountControl"]?.Value?.AsInt32() ?? 0;

					// Ensure account disabled, see https://msdn.microsoft.com/en-us/library/windows/desktop/ms680832.aspx and https://msdn.microsoft.com/en-us/library/windows/desktop/aa772300.aspx
					if ((userAccountControl & 0x2) != 0x2)
					{
						// Sets the bit while keeping all the others; for example, 512 becomes 514.
						// If the bit is already set, nothing is written and false is returned.
						var userAccountControlDesired = userAccountControl | 0x2;
						adDataAccessProvider.SetObjectAttributes(ldapQuery, new[]
						{
							new LdapDirectoryObjectAttribute("userAccountControl", new ILdapDirectoryObjectAttributeValue[] { LdapDirectoryObjectAttributeTypeAwareValue.FromKindAndValue(LdapAttributeValueKind.Int32, userAccountControlDesired) }),
						});
						return true;
					}
				}
			}
			return false;
		}

		private bool ForcePasswordChangeOnUserAccountInternal(string ldapQuery)
		{
			loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, GetType().Name + ".ForcePasswordChangeOnUserAccountInternal - " + ldapQuery);
			var foundUser = adDataAccessProvider.GetObjectByDn(ldapQuery, new[] { "objectCategory", "userAccountControl", "pwdLastSet" });
			if (foundUser != null)
			{
				var isUser = foundUser.Attributes["objectCategory"]?.Value?.AsString()?.StartsWith("CN=Person,CN=Schema,CN=Configuration,", StringComparison.CurrentCultureIgnoreCase);
				if (isUser == true)
				{
					// Skips the write and returns false when the account is already in the
					// must-change state.
					if (!UserMustChangePasswordOnNextLogin(foundUser))
					{
						var userAccountControl = foundUser.Attributes["userAccountControl"]?.Value?.AsInt32() ?? 0;

						// Ensure account DONT_EXPIRE_PASSWORD flag is not set, see https://msdn.microsoft.com/en-us/library/windows/desktop/ms680832.aspx and https://msdn.microsoft.com/en-us/library/windows/desktop/aa772300.aspx
						var userAccountControlDesired = (userAccountControl & ~0x10000);

						// Ensure "pwdLastSet" attribute is 0
						const int pwdLastSetDesired = 0; 
					
						// Both attributes are written in one call. Bit 0x10000 is cleared while
						// the other bits are kept (for example, 66048 becomes 512), and pwdLastSet
						// is set to 0.
						adDataAccessProvider.SetObjectAttributes(ldapQuery, new[]
						{
							new LdapDirectoryObjectAttribute("userAccountControl", new ILdapDirectoryObjectAttributeValue[] { LdapDirectoryObjectAttributeTypeAwareValue.FromKindAndValue(LdapAttributeValueKind.Int32, userAccountControlDesired) }),
							new LdapDirectoryObjectAttribute("pwdLastSet", new ILdapDirectoryObjectAttributeValue[] { LdapDirectoryObjectAttributeTypeAwareValue.FromKindAndValue(LdapAttributeValueKind.Int64, pwdLastSetDesired) }), 
						});
						return true;
					}
				}
			}
			return false;
		}
		
		/// <summary>
		/// True when pwdLastSet is 0 and bit 0x10000 is clear. Absent attributes count as 0, so an
		/// entry lacking both is treated as already forced and left unchanged.
		/// </summary>
		private bool UserMustChangePasswordOnNextLogin(LdapDirectoryObject entry)
		{
			// https://serverfault.com/questions/126460/windows-equivalent-to-linux-chage-d-0-user

			long pwdLastSet = entry.Attributes["pwdLastSet"]?.Value?.AsInt64() ?? 0;
			int userAccountControl = entry.Attributes["userAccountControl"]?.Value?.AsInt32() ?? 0;

			return (pwdLastSet == 0)
			       && ((userAccountControl & 0x10000) == 0);
		}
	}
}
