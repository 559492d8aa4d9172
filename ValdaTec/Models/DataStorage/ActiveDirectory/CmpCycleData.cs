/*
 * Holds the figures for one cycle: its start time, total and scanning durations, and the domain
 * user count. Json.NET uses the marked parameterless constructor and then sets the properties.
 */
using System;
using Newtonsoft.Json;

namespace ValdaTec.Models.DataStorage.ActiveDirectory
{
	public class CmpCycleData
	{
		[JsonConstructor]
		public CmpCycleData() { }

		public CmpCycleData(DateTime cycleStartTimestamp, TimeSpan cycleDuration, TimeSpan scanningDuration, int totalDomainUserCount)
		{
			CycleStartTimestamp = cycleStartTimestamp;
			CycleDuration = cycleDuration;
			ScanningDuration = scanningDuration;
			TotalDomainUserCount = totalDomainUserCount;
		}

		public DateTime CycleStartTimestamp { get; set; }

		public TimeSpan CycleDuration { get; set; }

		public TimeSpan ScanningDuration { get; set; }

		public int TotalDomainUserCount { get; set; }
	}
}
