/*
 * Per-account monitoring record: identifiers, whether password and NTLM hash data exist, a
 * nullable last check time, and protection status.
 */
using System;

namespace ValdaTec.Models.DataStorage.ActiveDirectory
{
	public class GarsaviaAdMonitoredUserData
	{
		public string NativeGuid { get; set; }

		public string AccountName { get; set; }

		public bool HasPassword { get; set; }

		public bool HasNtlmHash { get; set; }

		public DateTime? LastCmpCheck { get; set; }

		public UserProtectionStatusType ProtectionStatus { get; set; }
	}
}
