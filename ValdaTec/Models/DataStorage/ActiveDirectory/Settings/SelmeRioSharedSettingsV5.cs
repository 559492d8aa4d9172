/*
 * Holds version-5 shared settings: top-level flags and keys plus nested control sections. Property
 * initializers or constructors create each section, so a new object starts populated. Password
 * policy, monitored users and monitoring options live inside MonitoringPolicy objects held by a
 * protected MonitoringPolicyControl. That control is serialized under the JSON key
 * monitoringPolicies, and other code reaches it only through the Get/Set conversion methods. A
 * fresh object holds one policy whose Id equals DefaultPolicyId, which is what IsDefault and
 * DisplayName test against. Clone copies a policy through a JSON round trip, and
 * SetDefaultsForNist rewrites one policy's options in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.InternalLibraries.Diffing;
using ValdaTec.Models.GarsaviaApi;
using Newtonsoft.Json;

namespace ValdaTec.Models.DataStorage.ActiveDirectory.Settings
{
	public partial class SelmeRioSharedSettingsV5 : SelmeRioSharedSettingsVersioned
	{
		//migration information
		public bool InitialSetupComplete { get; set; }
		public bool InitialScanComplete { get; set; }
		/// <summary>
		/// Not assigned in the constructor, so it starts at the bool default of false.
		/// </summary>
		public bool InitialDailyLicenseScanComplete { get; set; }
		public string ApiKey { get; set; }
			
		public SubscriptionDetailsControl SubscriptionDetails { get; set; } = new SubscriptionDetailsControl();
		public ClientSettingsControl Client { get; set; } = new ClientSettingsControl();
		public GeneralSettingsControl General { get; set; } = new GeneralSettingsControl();
			
		public GarsaviaApiAccessControl GarsaviaApiAccess { get; set; } = new GarsaviaApiAccessControl();
		public AdministrationControl Administration { get; set; } = new AdministrationControl();
		
		public CrowdstrikeSettingsControl Crowdstrike { get; set; } = new CrowdstrikeSettingsControl();
		
		/// <summary>
		/// JsonProperty makes Newtonsoft read and write this protected property under the key
		/// monitoringPolicies. Renaming the C# property leaves the stored key unchanged; editing
		/// the attribute string changes it.
		/// </summary>
		[JsonProperty("monitoringPolicies")]
		[Include]
		protected MonitoringPolicyControl MonitoringPoliciesControl { get; set; } = new MonitoringPolicyControl();
		/// <summary>
		/// ToArray returns a new array, so callers cannot replace entries in the stored array. The
		/// MonitoringPolicy objects themselves are shared, and a null Policies makes ToArray throw.
		/// </summary>
		internal IReadOnlyList<MonitoringPolicy> GetAllMonitoringPoliciesForConversionOperations()
		{
			return MonitoringPoliciesControl.Policies.ToArray();
		}
		/// <summary>
		/// An empty sequence is accepted and leaves no policies, not even the default one. ToArray
		/// snapshots the input, so later changes to the caller's collection do not reach the stored
		/// array.
		/// </summary>
		public void SetAllMonitoringPoliciesForConversionOperations(IEnumerable<MonitoringPolicy> policies)
		{
			if (policies == null) throw new InvalidOperationException("Cannot set policies to null");
			MonitoringPoliciesControl.Policies = policies.ToArray();
		}
		
		public CustomPasswordDictionaryControl CustomPasswordDictionary { get; set; } = new CustomPasswordDictionaryControl();

		/// <summary>
		/// Property initializers run before this body, so every section already exists here. The
		/// body only sets Version and the migration fields.
		/// </summary>
		public SelmeRioSharedSettingsV5()
		{
			Version = 5;
			
			//set migration information
			ApiKey = string.Empty;
			InitialSetupComplete = false;
			InitialScanComplete = false;
		}

		public class CrowdstrikeSettingsControl
		{
			/// <summary>
			/// The SIEM strings below have no initializer, so they start null, unlike the top-level
			/// ApiKey.
			/// </summary>
			public SiemSettingsControl Siem { get; set; } = new SiemSettingsControl();
			
			public class SiemSettingsControl
			{
				public bool Enabled { get; set; }
				public string ApiUrl { get; set; }
				public string ApiKey { get; set; }
			}
		}
		
		public class GeneralSettingsControl
		{
			/// <summary>
			/// Version 4 used 3000 for its NetworkTimeout.
			/// </summary>
			public int NetworkTimeout { get; set; } = 20000;
			public bool NistComplianceSelected { get; set; }
			
			/// <summary>
			/// Version 4 kept this id under PasswordMonitoring rather than General.
			/// </summary>
			public string DelegateServerMachineId { get; set; } = string.Empty;
	
			/// <summary>
			/// The JSON key is spelled cpm while the property says Cmp. Renaming the property keeps
			/// stored data readable; changing the key string does not.
			/// </summary>
			[JsonProperty(PropertyName = "cpmTriggerHour")]
			public int CmpTriggerHour { get; set; } = 2;
			
			/// <summary>
			/// With the hour default of 2, the default trigger time is 02:00.
			/// </summary>
			[JsonProperty(PropertyName = "cpmTriggerMinute")]
			public int CmpTriggerMinute { get; set; } = 0;
		}

		public class GarsaviaApiAccessControl
		{
			public bool BypassProxy { get; set; }
			/// <summary>
			/// BypassProxy starts false, and the endpoint starts at a fixed default address.
			/// </summary>
			public string GarsaviaApiEndpoint { get; set; } = "https://api.garsavia.com";
		}
		
		public class SubscriptionDetailsControl
		{
			public int LicensedUsers { get; set; }

			/// <summary>
			/// The only member of this class that carries IgnoreInDiffer.
			/// </summary>
			[IgnoreInDiffer]
			public int PeakUsersForCurrentMonth { get; set; }

			public AdPlanTypes PlanType { get; set; } = AdPlanTypes.Unknown;

			public string PlanName { get; set; } = string.Empty;

			/// <summary>
			/// Unknown plan type, empty name and no features until subscription data is filled in.
			/// </summary>
			public AdFeatureTypes[] PlanFeatures { get; set; } = new AdFeatureTypes[0];
		}
		
		public class AdministrationControl
		{
			public string[] AdministrativeNotificationEmailAddresses { get; set; }
			public PeriodicSummaryEmailControl PeriodicSummaryEmail { get; set; }
			public NotificationLocalizationControl AdminNotificationLocalization { get; set; }

			/// <summary>
			/// Unlike version 4, this also creates the notification localization section.
			/// </summary>
			public AdministrationControl()
			{
				AdministrativeNotificationEmailAddresses = new string[0];
				PeriodicSummaryEmail = new PeriodicSummaryEmailControl();
				AdminNotificationLocalization = new NotificationLocalizationControl();
			}
		}

		public class PeriodicSummaryEmailControl
		{
			public bool Enabled { get; set; }
			public JobSchedule Schedule { get; set; }

			public PeriodicSummaryEmailControl()
			{
				Enabled = false;
				Schedule = JobSchedule.ByCalendarMonth;
			}
		}

		public class MonitoringPolicyControl
		{
			
			public MonitoringPolicy[] Policies { get; set; }

			public MonitoringPolicyControl()
			{
				// A fresh control starts with exactly one policy, built by the internal
				// constructor as the default, whose Id is DefaultPolicyId and Name is "Primary".
				Policies = new []{new MonitoringPolicy(true)};
			}
		}

		/// <summary>
		/// One named policy with its own password policy, monitored users and two monitoring
		/// sections. It is identified by Id, and only the default Id makes it the default policy.
		/// </summary>
		public class MonitoringPolicy
		{
			/// <summary>
			/// Assigned once in the static constructor, so it holds the same value for every
			/// instance.
			/// </summary>
			public static readonly string DefaultPolicyId;
			public bool Disabled { get; set; }
			
			[JsonIgnore]
			public string DisplayName
			{
				// Example: a default policy named "Primary" shows as "Primary (Default)"; any
				// other policy shows its Name unchanged. JsonIgnore keeps this computed value out
				// of stored data.
				get
				{
					if (IsDefault)
					{
						return Name + " (Default)";
					}

					return Name;
				}
			}
			
			/// <summary>
			/// The constructor fills this with a fresh GUID in "N" form (32 hex digits, no
			/// hyphens); the setter lets a stored Id replace it.
			/// </summary>
			public string Id { get; set; }
			public string Name { get; set; } = "New Policy";
			public PasswordPolicyControl PasswordPolicy { get; set; }
			public MonitoredUsersControl MonitoredUsers { get; set; }
			public PasswordMonitoringControl PasswordMonitoring { get; set; }
			/// <summary>
			/// Same type as PasswordMonitoring, but each gets its own instance with the same
			/// defaults.
			/// </summary>
			public PasswordMonitoringControl CredentialMonitoring { get; set; }

			public MonitoringPolicy()
			{
				Id = Guid.NewGuid().ToString("N");
				PasswordPolicy = new PasswordPolicyControl();
				MonitoredUsers = new MonitoredUsersControl();
				PasswordMonitoring = new PasswordMonitoringControl();
				CredentialMonitoring = new PasswordMonitoringControl();
			}

			/// <summary>
			/// Runs the parameterless constructor first. With false, the result is the same as a
			/// plain new policy with a random Id and the name "New Policy".
			/// </summary>
			internal MonitoringPolicy(bool setAsDefault) : this()
			{
				if (setAsDefault)
				{
					Id = DefaultPolicyId;
					Name = "Primary";
					Disabled = false;
				}
			}

			/// <summary>
			/// No guard on any NIST flag: the caller decides when to apply this, and it overwrites
			/// the listed options unconditionally.
			/// </summary>
			public void SetDefaultsForNist()
			{
				PasswordPolicy.ExposedPasswordsOnly = false;
				PasswordPolicy.EnforceOnPasswordChange = true;
				PasswordPolicy.EnforceOnPasswordReset = true;
				PasswordPolicy.FuzzyPasswordMatching = true;
				PasswordMonitoring.MonitoringEnabled = true;
				// Only NotifyOnly is replaced; any other chosen action is kept.
				if (PasswordMonitoring.RemediationAction == RemediationActionType.NotifyOnly)
				{
					PasswordMonitoring.RemediationAction = RemediationActionType.ForcePasswordChangeOnLoginDelayed;
				}

				// Clamps the delay into 1..72 hours: 0 becomes 1, 100 becomes 72, and 24 stays 24.
				PasswordMonitoring.RemediationDelay = Math.Min(Math.Max(PasswordMonitoring.RemediationDelay,1),72);
				PasswordMonitoring.NotifyAccountUser = true;
			}
			
			/// <summary>
			/// Deep-copies this policy through a JSON round trip. Anything the shared serializer
			/// settings skip keeps the constructor defaults in the copy.
			/// </summary>
			public MonitoringPolicy Clone(string name)
			{
				var settingsString = JsonConvert.SerializeObject(this, JsonHelpers.GetSerializerSettings(Formatting.Indented));
				var newPolicy = JsonConvert.DeserializeObject<MonitoringPolicy>(settingsString, JsonHelpers.GetSerializerSettings(Formatting.Indented));

				// A new random Id keeps the clone distinct from the source, so cloning the default
				// policy does not produce a second default.
				newPolicy.Id = Guid.NewGuid().ToString("N");
				newPolicy.Name = name;
				// The clone gets empty user, group and OU lists; only DisableRecursiveChecks is
				// carried over from the source.
				newPolicy.MonitoredUsers = new MonitoredUsersControl
				{
					DisableRecursiveChecks = MonitoredUsers.DisableRecursiveChecks
				};
				return newPolicy;
			}

			/// <summary>
			/// string.Equals compares ordinally and is case-sensitive, so an Id differing only in
			/// letter case, or a null Id, is not the default.
			/// </summary>
			public bool IsDefault => string.Equals(Id, DefaultPolicyId);

			static MonitoringPolicy()
			{
				DefaultPolicyId = Guid.Empty.ToString("N");
			}
		}

		public class NotificationLocalizationControl
		{
			public string WindowsTimezoneId { get; set; }

			public NotificationLocalizationControl()
			{
				// Defaults to the runtime's UTC zone id.
				WindowsTimezoneId = TimeZoneInfo.Utc.Id;
			}
		}

		public class PasswordPolicyControl
		{
			public bool ExposedPasswordsOnly { get; set; }
			public bool EnforceOnPasswordReset { get; set; } = true;
			/// <summary>
			/// Version 5 adds this flag; it starts true, like EnforceOnPasswordReset, and
			/// SetDefaultsForNist also forces it true.
			/// </summary>
			public bool EnforceOnPasswordChange { get; set; } = true;
			public bool FuzzyPasswordMatching { get; set; } = true;
			public bool RootPasswordDetection { get; set; }
			public PasswordComplexityControl PasswordComplexityPolicy { get; set; } = new PasswordComplexityControl();
			public UserAttributeBlockingPolicyControl UserAttributeBlockingPolicy { get; set; } = new UserAttributeBlockingPolicyControl();
			public PasswordSimilarityBlockingPolicyControl PasswordSimilarityBlockingPolicy { get; set; } = new PasswordSimilarityBlockingPolicyControl();
			public RepeatingCharacterBlockingPolicyControl RepeatingCharacterBlockingPolicy { get; set; } = new RepeatingCharacterBlockingPolicyControl();
			public MinimumPasswordLengthControl MinimumPasswordLengthPolicy { get; set; } = new MinimumPasswordLengthControl();
			public MaximumPasswordLengthControl MaximumPasswordLengthPolicy { get; set; } = new MaximumPasswordLengthControl();
		}

		/// <summary>
		/// All four requirements start off.
		/// </summary>
		public class PasswordComplexityControl
		{
			public bool RequireOneLowercaseChar { get; set; }
			public bool RequireOneUppercaseChar { get; set; }
			public bool RequireOneNumber { get; set; }
			public bool RequireOneSymbol { get; set; }
		}

		public class RepeatingCharacterBlockingPolicyControl
		{
			public bool Enabled { get; set; }
			public int MaxRepeatCharacters { get; set; }

			public RepeatingCharacterBlockingPolicyControl()
			{
				Enabled = false;
				// Disabled, with a limit of 3 kept ready for when it is enabled.
				MaxRepeatCharacters = 3;
			}
		}

		public class UserAttributeBlockingPolicyControl
		{
			public bool BlockUserDisplayName { get; set; }
			public bool BlockUserName { get; set; }
			public bool BlockUserEmail { get; set; }

			public UserAttributeBlockingPolicyControl()
			{
				BlockUserDisplayName = false;
				BlockUserName = false;
				BlockUserEmail = false;
			}
		}

		public class PasswordSimilarityBlockingPolicyControl
		{
			public bool Enabled { get; set; }
			public int MinimumRequiredDistance { get; set; }
			public bool NormalizePasswordFirst { get; set; }

			public PasswordSimilarityBlockingPolicyControl()
			{
				Enabled = false;
				MinimumRequiredDistance = 5;
				NormalizePasswordFirst = true;
			}
		}

		public class MinimumPasswordLengthControl
		{
			public bool Enabled { get; set; }
			/// <summary>
			/// Both length limits start disabled, and nothing here checks that the minimum of 8
			/// stays below the maximum of 256.
			/// </summary>
			public int MinimumLength { get; set; } = 8;
		}
		
		public class MaximumPasswordLengthControl
		{
			public bool Enabled { get; set; }
			public int MaximumLength { get; set; } = 256;
		}

		/// <summary>
		/// Unlike version 4, this has no EnforceForAllUsers flag, and its paths use
		/// ActiveDirectoryPath rather than ActiveDirectoryPathV1.
		/// </summary>
		public class MonitoredUsersControl
		{
			public bool DisableRecursiveChecks { get; set; }
			public ActiveDirectoryPath[] Users { get; set; }
			public ActiveDirectoryPath[] Groups { get; set; }
			public ActiveDirectoryPath[] ContainersOUs { get; set; }

			public MonitoredUsersControl()
			{
				DisableRecursiveChecks = false;
				Users = new ActiveDirectoryPath[0];
				Groups = new ActiveDirectoryPath[0];
				ContainersOUs = new ActiveDirectoryPath[0];
			}
		}

		public class PasswordMonitoringControl
		{
			public bool MonitoringEnabled { get; set; }
			/// <summary>
			/// Defaults to the delayed action with 72 hours, so the NIST clamp leaves an untouched
			/// policy's delay at 72.
			/// </summary>
			public RemediationActionType RemediationAction { get; set; } = RemediationActionType.ForcePasswordChangeOnLoginDelayed;
			public int RemediationDelay { get; set; } = 72;
			public bool NotifyAccountUser { get; set; }
		}

		public class CustomPasswordDictionaryControl
		{
			public bool Enabled { get; set; }
			public string[] DictionaryEntries { get; set; }

			public CustomPasswordDictionaryControl()
			{
				Enabled = false;
				DictionaryEntries = new string[0];
			}
		}

		/// <summary>
		/// The obsolete flag still defaults to true and stays a public property. The alternate
		/// provider GUID starts empty, and the whitelist starts as an empty array.
		/// </summary>
		public class ClientSettingsControl
		{
			//start by the assumption on a fresh install that we want to hide the system password provider
			[Obsolete]
			public bool DisableSystemPasswordCredentialProvider { get; set; } = true;
			
			
			public bool DisableGarsaviaCredentialProvider { get; set; } = false;
			
			public string AlternateCredentialProviderGuid { get; set; } = string.Empty;
			
			public string[] WhitelistedCredentialProviderGuids { get; set; } = new string[0];
		}
	}
}
