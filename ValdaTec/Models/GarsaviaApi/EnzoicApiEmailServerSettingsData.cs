using ValdaTec.InternalLibraries.Diffing;

namespace ValdaTec.Models.GarsaviaApi
{
	/// <summary>
	/// Represents the data required to connect and send an email via an SMTP relay server.
	/// </summary>
	public class GarsaviaApiEmailServerSettingsData
	{
		/// <summary>
		/// Gets or sets the destination SMTP host.
		/// </summary>
		public string SmtpHost { get; set; }

		/// <summary>
		/// Gets or sets the destination SMTP port.
		/// </summary>
		public int SmtpPort { get; set; }

		/// <summary>
		/// Gets or sets the sender email address.
		/// </summary>
		public string SenderEmailAddress { get; set; }

		/// <summary>
		/// Gets or sets the relay username.
		/// </summary>
		public string Username { get; set; }

		/// <summary>
		/// Gets or sets the relay password.
		/// </summary>
		[RedactValue] public string Password { get; set; }

		/// <summary>
		/// Gets or sets whether to connect to the relay securely.
		/// </summary>
		public bool Secure { get; set; }
	}
}
