/*
 * Outcomes of a forced replication attempt.
 */
namespace ValdaTec.Models
{
	public enum ForceReplicationResult
	{
		/// <summary>
		/// Being first (zero), Throttled is the default value.
		/// </summary>
		Throttled,
		Succeeded,
		Failed,
		FailedWithException
	}
}
