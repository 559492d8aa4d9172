using ValdaTec.Models;

namespace ObveRio.Models
{
	public class AlertQueuePublishDaemonExecuteImmediateArgs : DaemonExecuteImmediateArgs
	{
		public bool FlushCompromiseAndRemediationOnly { get; }

		public AlertQueuePublishDaemonExecuteImmediateArgs(bool flushCompromiseAndRemediationOnly)
		{
			FlushCompromiseAndRemediationOnly = flushCompromiseAndRemediationOnly;
		}
	}
}
