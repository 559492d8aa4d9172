/*
 * Contract for forcing directory replication in one direction and reporting the outcome.
 */
using System.Threading;
using System.DirectoryServices;
using ValdaTec.Models;

namespace ValdaTec.Abstract
{
	public interface IReplicationExecutor
	{
		/// <summary>
		/// Callers get the throttle unless they pass bypassThrottle as true.
		/// </summary>
		ForceReplicationResult ForceReplication(CancellationToken cancelToken, ReplicationDirection direction, bool bypassThrottle = false);
	}
}
