namespace ValdaTec.Models
{
	/// <summary>
	///   NOTE: Do not renumber these once assigned as the values are stored
	/// </summary>
	public enum ExternalNetworkConnectionState
	{
		NotChecked = 0,
		Ok = 1,

		/// <summary>
		///   Prior response from the same provider is a problem, so skipping checks
		/// </summary>
		SkippedCurrentlyInFailedState = 2,

		/// <summary>
		///   Unclassified problem
		/// </summary>
		UnknownProblem = 3,

		/// <summary>
		///   No response at all
		/// </summary>
		Unreachable = 4,

		/// <summary>
		///   Network + proxy work, something wrong with the endpoint
		///   -> ~503
		/// </summary>
		EndpointOnlyUnreachable = 5,

		/// <summary>
		///   Network is up -> site is up, but bad / no connection to the configured proxy
		///   OR
		///   Bad proxy creds
		/// </summary>
		CannotConnectToProxy = 6,

		/// <summary>
		///   No response at all OR reverse proxy (i.e. cloudflare, AWS CloudFront, etc.) response
		/// </summary>
		InternetDownOrFirewallBlocking = 7,

		InternetDownOrFirewallBlockingOrWrongProxyCreds = 8,

		/// <summary>
		/// This is the highest value so far. New states should take 10 onward, so that stored
		/// numbers keep their meaning.
		/// </summary>
		CustomProblem = 9
	}
}
