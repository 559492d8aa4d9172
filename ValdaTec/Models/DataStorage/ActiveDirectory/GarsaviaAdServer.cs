/*
 * Records a server's key, identity, versions and resync flag, plus last-seen and heartbeat times.
 * Each time is stored as the serialized DateTime, with a UTC view that JSON skips.
 */
using System;
using Newtonsoft.Json;

namespace ValdaTec.Models.DataStorage.ActiveDirectory
{
	public class GarsaviaAdServer
	{
		public string PublicKey { get; set; }
		public DateTime LastSeen { get; set; }

		/// <summary>
		/// Reading converts the stored value with ToUniversalTime, and writing stores the local
		/// form. A Kind of Unspecified counts as local when read and as UTC when written.
		/// </summary>
		[JsonIgnore]
		public DateTime LastSeenUtc
		{
			get => LastSeen.ToUniversalTime();
			set => LastSeen = value.ToLocalTime();
		}

		public bool NeedResync { get; set; }
		public string ServerName { get; set; }
		public string MachineId { get; set; }
		public DateTime LastHeartbeat { get; set; }

		[JsonIgnore]
		public DateTime LastHeartbeatUtc
		{
			get => LastHeartbeat.ToUniversalTime();
			set => LastHeartbeat = value.ToLocalTime();
		}

		public string ServerOsVersion { get; set; }
		public string SelmeRioVersion { get; set; }
		public int SchemaCompatibility { get; set; }
	}
}
