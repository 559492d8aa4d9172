/*
 * Builds readable messages for servers whose reported version differs from the delegate version.
 * Each error formats its two messages on first read and caches them. The details class joins the
 * messages of all errors with newlines and gives an empty string when there are none.
 */
using System;
using System.Linq;

namespace ValdaTec.Models.DataStorage.ActiveDirectory
{
	public class ServiceHealthDomainMixedSelmeRioVersionsErrorDetails
	{
		public DomainMixedSelmeRioVersionsError[] Errors { get; set; } = new DomainMixedSelmeRioVersionsError[0];

		public string ErrorDetailsWithServerVersion => Errors.Any()
			? string.Join(
				Environment.NewLine,
				Errors.Select(e => e.MessageWithServerVersion))
			: string.Empty;

		/// <summary>
		/// Joining the error objects calls their ToString, which returns the message without the
		/// server version.
		/// </summary>
		public string ErrorDetailsWithoutServerVersion => Errors.Any()
			? string.Join(Environment.NewLine, Errors.AsEnumerable())
			: string.Empty;
	}

	public class DomainMixedSelmeRioVersionsError
	{
		private readonly GarsaviaAdServer server;
		private readonly SelmeRioVersion delegateVersion;

		private string messageWithServerVersion;
		private string messageWithoutServerVersion;

		public DomainMixedSelmeRioVersionsError(
			GarsaviaAdServer server,
			SelmeRioVersion delegateVersion)
		{
			this.server = server;
			this.delegateVersion = delegateVersion;
		}

		public string MessageWithServerVersion
		{
			get
			{
				if (string.IsNullOrWhiteSpace(messageWithServerVersion))
				{
					// Falls back to the shorter message when the server reports no version of its
					// own.
					messageWithServerVersion = string.IsNullOrWhiteSpace(server.SelmeRioVersion)
						? MessageWithoutServerVersion
						: string.Format(
							"Server {0} on version {1} does not match delegate version of {2}",
							server.ServerName,
							server.SelmeRioVersion,
							delegateVersion);
				}

				return messageWithServerVersion;
			}
		}

		public string MessageWithoutServerVersion
		{
			get
			{
				// The server and delegate version are captured in the constructor, so the cached
				// text stays valid.
				if (string.IsNullOrWhiteSpace(messageWithoutServerVersion))
				{
					messageWithoutServerVersion = string.Format(
						"Server {0} is on an older version that does not match delegate version of {1}",
						server.ServerName,
						delegateVersion);
				}

				return messageWithoutServerVersion;
			}
		}

		public override string ToString()
		{
			return MessageWithoutServerVersion;
		}
	}
}
