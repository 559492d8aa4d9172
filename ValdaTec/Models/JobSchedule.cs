using System;

namespace ValdaTec.Models
{
	public enum JobSchedule
	{
		/// <summary>
		/// Runs once day (daily) based upon local time in AppSettings.DailyRunTimes
		/// </summary>
		Daily                  = 0,
		Weekly                 = 1,
		[Obsolete("Use Every30Days instead")]
		Monthly                = 2,
		/// <summary>
		/// Alias of Monthly with the same value 2, so a stored 2 reads back as either name.
		/// </summary>
		Every30Days = Monthly,
		ByCalendarMonth        = 3,
	}
}
