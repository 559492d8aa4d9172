using System;

namespace ValdaTec.Models.EnzoicApi
{
	/// <summary>
	/// Represents additional options during the request operation.
	/// </summary>
	public class HttpRequestOptions
	{
		/// <summary>
		/// Gets or sets an alternative TTL for this request. If not provided the engine's default will be used.
		/// </summary>
		public TimeSpan? CacheTtl { get; set; }

		/// <summary>
		/// Gets or sets an alternative way to send this request without altering cache behaviors.
		/// </summary>
		public bool NoCache { get; set; }

		/// <summary>
		/// Gets or sets whether the exceptional response should not be logged using the default method.
		/// </summary>
		public bool NoLogOnError { get; set; }

		/// <summary>
		/// Gets or sets whether a health check when the response code is other than 200 OK.
		/// </summary>
		public bool CheckApiHealthOnFailure { get; set; }

		/// <summary>
		/// Gets or sets whether this request reports telemetry.
		/// </summary>
		public bool IsTelemetryCall { get; set; }

		/// <summary>
		/// Gets or sets whether the request may be retried after an authorization failure.
		/// </summary>
		public bool RetryWithAuthFailure { get; set; }

		/// <summary>
		/// Gets or sets whether local error messages are reported without the local error prefix.
		/// </summary>
		public bool NoLocalErrorPrefix { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="HttpRequestOptions" /> class.
		/// </summary>
		/// <param name="cacheTtl">The alternative TTL.</param>
		/// <param name="noCache">Whether to not cache this response.</param>
		/// <param name="noLogOnError">Whether an exception should not be logged.</param>
		/// <param name="checkApiHealthOnFailure">Whether a health check should be performed.</param>
		public HttpRequestOptions(TimeSpan? cacheTtl = null, bool noCache = false, bool noLogOnError = false,
			bool checkApiHealthOnFailure = true, bool isTelemetryCall = false, bool retryWithAuthFailure = false, bool noLocalErrorPrefix = false)
		{
			IsTelemetryCall = isTelemetryCall;
			RetryWithAuthFailure = retryWithAuthFailure;
			NoLocalErrorPrefix = noLocalErrorPrefix;
			CacheTtl = cacheTtl;
			NoCache = noCache;
			NoLogOnError = noLogOnError;
			CheckApiHealthOnFailure = checkApiHealthOnFailure;
		}
	}
}
