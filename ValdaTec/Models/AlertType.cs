/*
 * Alert categories, serialized by member name rather than by number through StringEnumConverter,
 * so renaming a member changes the JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ValdaTec.Models
{
	[JsonConverter(typeof(StringEnumConverter))]
	public enum AlertType
	{
		/// <summary>
		/// Password and credential monitoring each have a parallel group of six: the base alert,
		/// delayed action taken, manual action taken, and three resolved variants.
		/// </summary>
		PasswordMonitoring,
		PasswordMonitoringDelayedActionTaken,
		PasswordMonitoringManualActionTaken,
		PasswordMonitoringAlertResolved,
		PasswordMonitoringAlertResolvedUserDeleted,
		PasswordMonitoringAlertResolvedConfigChanged,

		CredentialMonitoring,
		CredentialMonitoringDelayedActionTaken,
		CredentialMonitoringManualActionTaken,
		CredentialMonitoringAlertResolved,
		CredentialMonitoringAlertResolvedUserDeleted,
		CredentialMonitoringAlertResolvedConfigChanged,

		CriticalError,
		PeriodicSummary,
		CriticalErrorResolved,

		InsufficientLicenses,
		InsufficientLicensesResolved
	}
}
