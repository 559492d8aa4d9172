/*
 * Identifies a dismissed alert by its signature and detection timestamp.
 */
using System;

namespace ValdaTec.Models.DataStorage.ActiveDirectory
{
	public class GarsaviaAdDismissedAlert
	{
		public string Signature { get; set; }

		public DateTime DetectionTimestamp { get; set; }
	}
}
