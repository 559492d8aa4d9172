/*
 * Contract for carrying out one remote domain controller command.
 */
using ValdaTec.Models.DCComms;
using System.Threading;

namespace ValdaTec.Abstract.DCComms
{
	public interface IRemoteOperationHandler
	{
		/// <summary>
		/// The request's type argument is object, so any typed payload needs a cast.
		/// </summary>
		void HandleOperation(string ldapQuery, RemoteDcCommandRequest<object> untypedRequest, CancellationToken cancelToken);
	}
}
