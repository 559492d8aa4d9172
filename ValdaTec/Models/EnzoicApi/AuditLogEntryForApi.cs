using System;
using Newtonsoft.Json;

namespace ValdaTec.Models.EnzoicApi
{
	/// <summary>
	/// Represents an audit event.
	/// </summary>
	public class AuditLogEntryForApi : IDeferrableApiRequest
	{
		/// <summary>
		/// Gets or sets the client identifier.
		/// </summary>
		public string ClientId { set; get; }

		/// <summary>
		/// Gets the identifier.
		/// </summary>
		[JsonIgnore]
		public string Id => ClientId;

		/// <summary>
		/// Gets or sets the domain.
		/// </summary>
		public string Domain { get; set; }

		/// <summary>
		/// Gets or sets the timestamp.
		/// </summary>
		public DateTime Timestamp { get; set; }

		/// <summary>
		/// Gets or sets the log level.
		/// </summary>
		public int Level { get; set; }

		/// <summary>
		/// Gets or sets the event type.
		/// </summary>
		public int Event { get; set; }

		/// <summary>
		/// Gets or sets the name of the machine.
		/// </summary>
		public string MachineName { get; set; }

		/// <summary>
		/// Gets or sets the event data.
		/// </summary>
		public object EventData { get; set; }
	}
}
