namespace ValdaTec.Models
{
	public enum DaemonTriggerResult
	{
		/// <summary>
		///   Daemon was triggered by the client
		/// </summary>
		Triggered = 0,
		/// <summary>
		/// The values are explicit, so they stay fixed if the members are reordered.
		/// </summary>
		Cancelled = 1,

		/// <summary>
		///   Daemon pause time elapsed, wait again
		/// </summary>
		WaitAgain = 2
	}
}
