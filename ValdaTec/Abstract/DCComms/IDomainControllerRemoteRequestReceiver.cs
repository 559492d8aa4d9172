/*
 * Contract for working through pending remote domain controller requests; callers supply only a
 * cancellation token.
 */
using System.DirectoryServices;
using static ValdaTec.Constants.GarsaviaConstants.DomainControllerRolePath;
using ValdaTec.Abstract.ActiveDirectory;
using System.Threading;
using ValdaTec.Models.DCComms;

namespace ValdaTec.Abstract.DCComms
{
	public interface IDomainControllerRemoteRequestReceiver
	{
		void ProcessPendingRemoteRequests(CancellationToken cancelToken);
	}
}
