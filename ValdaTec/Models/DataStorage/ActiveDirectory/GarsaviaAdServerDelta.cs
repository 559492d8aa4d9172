/*
 * Describes one delta by its id, timestamp, a done-writing flag and a details string.
 */
using System;

namespace ValdaTec.Models.DataStorage.ActiveDirectory
{
	public class GarsaviaAdServerDelta
	{
		public string DeltaId { get; set; }
		public DateTime Timestamp { get; set; }
		public bool DoneWriting { get; set; }
		public string Details { get; set; }
	}
}
