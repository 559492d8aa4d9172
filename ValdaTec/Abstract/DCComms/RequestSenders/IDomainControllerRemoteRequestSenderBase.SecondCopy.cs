using System;
using System.Collections.Generic;
using System.DirectoryServices;
using static ValdaTec.Constants.GarsaviaConstants.DomainControllerRolePath;
using static ValdaTec.Constants.GarsaviaConstants;
using ValdaTec.Abstract.ActiveDirectory;
using System.DirectoryServices.Protocols;
using static ValdaTec.Constants;
using ValdaTec.Abstract.Utility;
using Newtonsoft.Json;
using ValdaTec.Models.DCComms;
using System.Threading;
using ValdaTec.Models.Events;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Abstract.DCComms.RequestSenders
{
	public interface IDomainControllerRemoteRequestSenderBase<TRequest, TResponse>
		where TRequest : class
		where TResponse : class		
	{
		// fires when the request begins to be generated
		event EventHandler BeginRequest;
		// fires when the request for a given server begins
		event EventHandler<RemoteOperationProgressEventArgs<TRequest, TResponse>> BeginHostRequest;
		// fires when the request for a given server ends
		event EventHandler<RemoteOperationProgressEventArgs<TRequest, TResponse>> EndHostRequest;
		// fires when the request ends for the operation as a whole (all servers)
		event EventHandler EndRequest;

		RemoteDcCommandOperationCode OpCode { get; }

		/// send to single
		ITaskFunc<BroadcastActionResult<TResponse>> Send(string targetMachineId, TRequest data, TimeSpan timeout, CancellationToken cancelToken);
		/// send to multiple
		ITaskFunc<BroadcastActionResult<TResponse>> Send(IEnumerable<string> targetMachineIds, TRequest data, TimeSpan timeout, CancellationToken cancelToken);
		// send to all DCs in a group
		ITaskFunc<BroadcastActionResult<TResponse>> Send(TRequest data, TimeSpan timeout, CancellationToken cancelToken);

	}
}
