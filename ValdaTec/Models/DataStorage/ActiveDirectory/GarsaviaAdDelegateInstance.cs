/*
 * Persisted state of the current delegate: license manager state bytes (empty by default), last
 * run times, the summary schedule, the last cycle's figures and user counts.
 */
using System;
using ValdaTec.Models.EntitySearch.Enumeration;
using Newtonsoft.Json;

namespace ValdaTec.Models.DataStorage.ActiveDirectory
{
	public class GarsaviaAdCurrentDelegate
	{
		public byte[] LicenseManagerState { get; set; } = new byte[0];

		public DateTime? PeriodicSummaryLastRun { get; set; }

		public PeriodicSummaryScheduleRunSettings PeriodicSummaryScheduleRunSettings { get; set; }

		/// <summary>
		/// Stored under this JSON key, which differs from the property name.
		/// </summary>
		[JsonProperty("cpmLastCompletedCycleData")]
		public CmpCycleData CmpLastCompletedCycleData { get; set; }

		public DateTime? DailyLicenseScanLastRun { get; set; }

		public EnumeratedUserCounts UserCounts { get; set; }
	}
}
