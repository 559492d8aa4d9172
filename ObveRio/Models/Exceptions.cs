using System;
using System.Collections.Generic;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;

namespace ObveRio.Models
{
	public class AlertQueueFullEventArgs: EventArgs
	{
		public AlertType Queue { get; }
		public int Count { get; }

		public AlertQueueFullEventArgs(AlertType queue, int count)
		{
			Queue = queue;
			Count = count;
		}
	}

	public abstract class ContinuousMonitoringProtectionException : Exception
	{
	}

	public class ContinuousMonitoringProtectionDisabledException : ContinuousMonitoringProtectionException
	{
	}
	public class ContinuousMonitoringProtectionInitialSetupIncompleteException : ContinuousMonitoringProtectionException
	{
	}
	public class ContinuousMonitoringProtectionInitialScanIncompleteException : ContinuousMonitoringProtectionException
	{
	}
}
