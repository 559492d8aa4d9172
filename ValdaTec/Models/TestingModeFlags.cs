/*
 * Bit flags for testing switches. Each member after None has its own bit, from 1 up to 1 << 21, so
 * flags combine with bitwise OR.
 */
using System;

namespace ValdaTec.Models
{
	[Flags]
	public enum TestingModeFlags
	{
		/// <summary>
		/// For example, UseDevEndpoint (4) combined with ShortHealthChecks (16) gives 20; None
		/// means no flag is set.
		/// </summary>
		None = 0,
		TestProductUpdate = 1,
		ShortUsageReportingDelay = 1 << 1,
		UseDevEndpoint = 1 << 2,
		ShortOrphanedServerCleanup = 1 << 3,
		ShortHealthChecks = 1 << 4,
		ThrowUnexpectedErrors = 1 << 5,
		ShortAlertPublish = 1 << 6,
		RemediationDelayInMins = 1 << 7,
		FatalStartupError = 1 << 8,
		ShortLdapSessionCleanup = 1 << 9,
		SkipCmpCycleSpanning = 1 << 10,
		IgnoreCmpUserLastCheckTime = 1 << 11,
		ShortRemoteCommandProcessingInterval = 1 << 12,
		ShortStaleAccountThreshold = 1 << 13,
		EnableFineGrainedDaemonControl = 1 << 14,
		AutomationTestSkipPeriodicSummarySigCheck = 1 << 15,
		ForceDomainControllerListing = 1 << 16,
		LongRetryWindowForCachedCredUpdate = 1 << 17,
		ShortDaemonFirstRun = 1 << 18,
		SpeedUpDeferredApiCalls = 1 << 19,
		ReducedLogsAndOtherDelays = 1 << 20,
		ProduceUsageReportingError = 1 << 21
	}
}
