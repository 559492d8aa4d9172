/*
 * Defines a tree of plain mutable data classes, grouped into local, shared and cloud sections.
 * Nested objects and arrays are created up front, so a fresh instance can be walked without null
 * checks, except for the properties declared nullable. Nothing here validates values or checks
 * ranges. These classes are distinct from SelmeRioProxySettings and the top-level ProxySettings,
 * although some defaults match them, such as proxy port 8080.
 */
using System;

namespace ValdaTec.Models.DataStorage.Settings
{
	public class ImportExportCompositeSettings
	{
		/// <summary>
		/// Setters are public, so any section can still be replaced, including with null, after
		/// construction.
		/// </summary>
		public LocalSettings Local { get; set; } = new LocalSettings();
		public SharedSettings Shared { get; set; } = new SharedSettings();
		public CloudSettings Cloud { get; set; } = new CloudSettings();



		public class LocalSettings
		{
			public ProxySettings Proxy { get; set; } = new ProxySettings();



			/// <summary>
			/// Inside LocalSettings this nested type hides the top-level ProxySettings. Unlike that
			/// class it is mutable, and it names its credentials Username and Password rather than
			/// ServerUsername and ServerPassword.
			/// </summary>
			public class ProxySettings
			{
				public string ServerHost { get; set; } = string.Empty;
				public int ServerPort { get; set; } = 8080;
				public string Username { get; set; } = string.Empty;
				public string Password { get; set; } = string.Empty;
			}
		}



		public class CloudSettings
		{
			/// <summary>
			/// Password alerts and credential alerts each get their own customization object, so
			/// changing one leaves the other unchanged.
			/// </summary>
			public EmailCustomizationSettings PasswordAlertEmailCustomization { get; set; } = new EmailCustomizationSettings();
			public EmailCustomizationSettings CredentialAlertEmailCustomization { get; set; } = new EmailCustomizationSettings();
			public MailServerSettings CustomMailServer { get; set; } = new MailServerSettings();



			/// <summary>
			/// The flag starts false and the text fields start null, so a fresh instance carries no
			/// customization.
			/// </summary>
			public class EmailCustomizationSettings
			{
				public bool UseCustomSettings { get; set; }
				public string? CompanyName { get; set; }
				public string? LogoFilename { get; set; }
				public string? IntroText { get; set; }
				public string? FooterText { get; set; }
			}



			public class MailServerSettings
			{
				public string Host { get; set; } = string.Empty;
				/// <summary>
				/// Defaults to port 25 with Secure false; Host, SenderAddress and the credentials
				/// start empty.
				/// </summary>
				public int Port { get; set; } = 25;
				public string SenderAddress { get; set; } = string.Empty;
				public string Username { get; set; } = string.Empty;
				public string Password { get; set; } = string.Empty;
				public bool Secure { get; set; } = false;
			}
		}



		public class SharedSettings
		{
			public GeneralSettingsControl General { get; set; } = new GeneralSettingsControl();
			public GarsaviaApiAccessControl GarsaviaApiAccess { get; set; } = new GarsaviaApiAccessControl();
			public AdministrationControl Administration { get; set; } = new AdministrationControl();
			public CrowdstrikeSettingsControl Crowdstrike { get; set; } = new CrowdstrikeSettingsControl();
			public ClientSettingsControl Client { get; set; } = new ClientSettingsControl();
			public PasswordPolicyControl PasswordPolicy { get; set; } = new PasswordPolicyControl();
			public MonitoredUsersControl MonitoredUsers { get; set; } = new MonitoredUsersControl();
			public PasswordMonitoringControl PasswordMonitoring { get; set; } = new PasswordMonitoringControl();
			/// <summary>
			/// Uses the same type as PasswordMonitoring but holds a separate instance with its own
			/// values.
			/// </summary>
			public PasswordMonitoringControl CredentialMonitoring { get; set; } = new PasswordMonitoringControl();
			public CustomPasswordDictionaryControl CustomPasswordDictionary { get; set; } = new CustomPasswordDictionaryControl();



			public class CrowdstrikeSettingsControl
			{
				public SiemSettingsControl Siem { get; set; } = new SiemSettingsControl();



				public class SiemSettingsControl
				{
					/// <summary>
					/// Starts disabled, with ApiUrl and ApiKey null until they are set.
					/// </summary>
					public bool Enabled { get; set; }
					public string? ApiUrl { get; set; }
					public string? ApiKey { get; set; }
				}
			}



			public class GeneralSettingsControl
			{
				/// <summary>
				/// Defaults to 20000; the setter enforces no range.
				/// </summary>
				public int Timeout { get; set; } = 20_000;
				public bool EnforceNistCompliance { get; set; } = false;
				/// <summary>
				/// Starts as an empty array rather than null, so enumerating a fresh instance
				/// yields no items.
				/// </summary>
				public string[] AdministrativeNotificationEmailAddresses { get; set; } = new string[0];
				public string DelegateServerDnsName { get; set; } = string.Empty;
			}



			public class GarsaviaApiAccessControl
			{
				public bool BypassProxy { get; set; }
				public string GarsaviaApiEndpoint { get; set; } = string.Empty;
			}



			public class AdministrationControl
			{
				public PeriodicSummaryEmailControl PeriodicSummaryEmail { get; set; } = new PeriodicSummaryEmailControl();
				/// <summary>
				/// Defaults to the id of TimeZoneInfo.Utc, but the property is nullable, so readers
				/// must handle null.
				/// </summary>
				public string? AdminNotificationIanaTimezoneId { get; set; } = TimeZoneInfo.Utc.Id;
			}



			public class PeriodicSummaryEmailControl
			{
				public bool Enabled { get; set; } = false;
				/// <summary>
				/// Defaults to a monthly schedule, with the email itself switched off.
				/// </summary>
				public JobSchedule Schedule { get; set; } = JobSchedule.ByCalendarMonth;
			}



			public class ClientSettingsControl
			{
				public bool DisableGarsaviaCredentialProvider { get; set; } = false;
				public string AlternateCredentialProviderGuid { get; set; } = string.Empty;
				/// <summary>
				/// The element type is nullable, so entries may be null even though the array
				/// starts empty.
				/// </summary>
				public string?[] WhitelistedCredentialProviderGuids { get; set; } = new string[0];
			}



			public class PasswordPolicyControl
			{
				public bool ExposedPasswordsOnly { get; set; }
				public bool RootPasswordDetection { get; set; }
				/// <summary>
				/// Both enforcement flags default to true, as does fuzzy matching, while
				/// exposed-only and root detection default to false.
				/// </summary>
				public bool EnforceOnPasswordReset { get; set; } = true;
				public bool EnforceOnPasswordChange { get; set; } = true;
				public bool FuzzyPasswordMatching { get; set; } = true;
				
				/// <summary>
				/// Target-typed new() creates each sub-policy, and every one starts disabled: all
				/// of its flags are false by default.
				/// </summary>
				public PasswordComplexityControl              PasswordComplexityPolicy          { get; set; } = new();
				public UserAttributeBlockingPolicyControl UserAttributeBlockingPolicy       { get; set; } = new();
				public PasswordSimilarityBlockingPolicyControl PasswordSimilarityBlockingPolicy { get; set; } = new();
				public RepeatingCharacterBlockingPolicyControl RepeatingCharacterBlockingPolicy { get; set; } = new RepeatingCharacterBlockingPolicyControl();
				public MinimumPasswordLengthControl           MinimumPasswordLengthPolicy       { get; set; } = new();
				public MaximumPasswordLengthControl           MaximumPasswordLengthPolicy       { get; set; } = new();
			}



			public class PasswordComplexityControl
			{
				public bool RequireOneLowercaseChar { get; set; }
				public bool RequireOneUppercaseChar { get; set; }
				public bool RequireOneNumber        { get; set; }
				public bool RequireOneSymbol        { get; set; }
			}



			public class MinimumPasswordLengthControl
			{
				public bool Enabled      { get; set; } = false;
				/// <summary>
				/// Keeps 8 as the stored value even while Enabled is false; nothing here checks it
				/// against MaximumLength, which defaults to 256.
				/// </summary>
				public int  MinimumLength { get; set; } = 8;
			}



			public class MaximumPasswordLengthControl
			{
				public bool Enabled      { get; set; } = false;
				public int  MaximumLength { get; set; } = 256;
			}



			public class RepeatingCharacterBlockingPolicyControl
			{
				public bool Enabled              { get; set; } = false;
				/// <summary>
				/// A limit of 3 is stored by default alongside Enabled false.
				/// </summary>
				public int  MaxRepeatCharacters  { get; set; } = 3;
			}



			public class UserAttributeBlockingPolicyControl
			{
				public bool BlockUserDisplayName { get; set; } = false;
				public bool BlockUserName        { get; set; } = false;
				public bool BlockUserEmail       { get; set; } = false;
			}



			public class PasswordSimilarityBlockingPolicyControl
			{
				public bool Enabled                 { get; set; } = false;
				/// <summary>
				/// Defaults to a required distance of 5, with normalization switched on.
				/// </summary>
				public int  MinimumRequiredDistance { get; set; } = 5;
				public bool NormalizePasswordFirst  { get; set; } = true;
			}



			public class MonitoredUsersControl
			{
				/// <summary>
				/// Users, groups and containers or OUs all start as empty arrays.
				/// </summary>
				public string[] Users { get; set; } = new string[0];
				public string[] Groups { get; set; } = new string[0];
				public string[] ContainersOUs { get; set; } = new string[0];
			}



			public class PasswordMonitoringControl
			{
				public bool MonitoringEnabled { get; set; } = false;
				/// <summary>
				/// Defaults to forcing a password change on login, with a RemediationDelay of 0 and
				/// no user notification.
				/// </summary>
				public RemediationActionType RemediationAction { get; set; } = RemediationActionType.ForcePasswordChangeOnLogin;
				public int RemediationDelay { get; set; } = 0;
				public bool NotifyAccountUser { get; set; } = false;
			}



			public class CustomPasswordDictionaryControl
			{
				public bool Enabled { get; set; } = false;
				/// <summary>
				/// Starts disabled with no entries; the setter may still assign null.
				/// </summary>
				public string[] DictionaryEntries { get; set; } = new string[0];
			}
		}
	}
}
