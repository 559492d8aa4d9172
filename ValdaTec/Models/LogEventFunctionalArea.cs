using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ValdaTec.Models
{
	/// <remarks>
	///   This used to be a list of minor functional areas
	///   Names of members in this enum are serialized as JSON and sent to the API.
	///   Values here SHOULD NEVER BE CHANGED AFTER INITIAL RELEASE as this enum is
	///   serialized as a string when sent to the API.
	/// </remarks>
	[JsonConverter(typeof(StringEnumConverter))]
	public enum LogEventFunctionalArea
	{
		General,
		PasswordChange,

		// --- New areas (v4) ---

		EntityEnumeration,
		TestAutomation,
		Logging,
		Caching,
		DataValidation,
		CredentialProvider,
		CredentialProviderFilter,

		ErrorHandling,
		Daemon,
		DeferredProcessing,

		DNS,
		CredentialCheck,
		PrerequisiteCheck,
		Navigation,
		PasswordCheck,
		LocalComms,

		// --- New areas v5 ---
		StateSynchronization,
		ExternalComms,
		PolicyEnforcement,
		FilterCommandProcessing,
		Reporting,
		ChangeDetection,
		InitialScanning,
		HealthAlert,
		SessionManagement,
		ContainerLeasing,
		VersionDetection,
		ServerDetection,
		HashExtraction,
		DeltaIngestion,
		FullSyncSyndication,
		AccessControl,
		SchemaTranslation,
		SecureStorage,
		SettingsImport,
		IntraDomainComms,
		RepAdmin,

		// --- New areas that came up recently
		SystemHealth,          // For requesting system health
		DeletedObjectCleanup,
		GarbageCleanup,
		SchemaDetection,
		FullSyncIngestion,
		Settings,
		DeltaSyndication,
		CredentialManagement,
		RemoteCommands,
		LDAPSearchMetrics,
		Licensing,
		// --- Names used by the other parts of the product ---
		AccountStatusSync,
		ActiveDirectoryInternal,
		Ad,
		AdCommunications,
		AlertQueue,
		Configuration,
		Connectivity,
		CredentialMigration,
		DataUpgrade,
		DelegateStateTracking,
		Discovery,
		Enumeration,
		FilterLogs,
		FullSync,
		GlobalSettings,
		Main,
		Monitoring,
		Network,
		None,
		ObveRioEvent,
		OuterProvider,
		Password,
		PasswordSync,
		RequestHandler,
		Runtime,
		ScheduledMaintenance,
		Service,
		ServiceExecutionManagement,
		Synchronization,
		Tasks,
		TelemetryReport,
		Unknown,
		Unspecified,
		UsageReporting,
		UserInterface,
		Validation,
	}
}
