using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ValdaTec.Models
{
	/// <remarks>
	///   This used to be a list of major functional areas
	///   NOTE: Names of members in this enum are serialized as JSON and sent to the API.<br />
	///   <br />
	///   Values here SHOULD NEVER BE CHANGED AFTER INITIAL RELEASE as this enum is
	///   serialized as a string when sent to the API.
	/// </remarks>
	[JsonConverter(typeof(StringEnumConverter))]
	public enum LogEventCategory
	{
		General,
		LDAP,
		API,
		Telemetry,
		SettingsImport,
		Persistence,
		StatusReporting,
		PlatformInvoke,

		// --- New categories for Garsavia for AD v4 ---
		Installation,
		UserInterface,
		Startup,
		Security,
		Shutdown,
		Scheduling,
		CLI,
		Replication,
		DataMigration,
		DelayedRemediation,
		UserMonitorStatus,
		PasswordFiltering,
		PasswordChanged,
		CMP,
		EntityEnumeration,
		BackgroundTask,
		CheckPassword,
		SQLite,
		PasswordChangeFeedback,
		// --- Names used by the other parts of the product ---
		Authentication,
		Automation,
		Cleanup,
		ClientUtility,
		CompromiseHandling,
		Configuration,
		Connectivity,
		Cpm,
		Credential,
		DataAccess,
		Debug,
		Delta,
		Diagnostic,
		EntityCleanup,
		ExternalApi,
		Health,
		Heartbeat,
		Information,
		Invocation,
		LogDiscoveryService,
		Notification,
		Object,
		PasswordChange,
		PolicyEnforcement,
		Resync,
		RoutineCheck,
		Service,
		ServiceWork,
		SettingsManagement,
		ShutDown,
		System,
		SystemStateChange,
		Unknown,
		Unspecified,
	}
}
