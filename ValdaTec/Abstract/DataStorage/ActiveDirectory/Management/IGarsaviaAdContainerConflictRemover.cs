/*
 * Contract for removing Active Directory container conflicts, stoppable by cancellation.
 */
using System.Threading;

namespace ValdaTec.Abstract.DataStorage.ActiveDirectory.Management
{
	public interface IGarsaviaAdContainerConflictRemover
	{
		void RemoveConflicts(CancellationToken cancellationToken);
	}
}
