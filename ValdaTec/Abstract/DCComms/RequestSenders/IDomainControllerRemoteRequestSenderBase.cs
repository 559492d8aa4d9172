namespace ValdaTec.Abstract.DCComms.RequestSenders
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using Abstract.ActiveDirectory;
	using Abstract.ActiveDirectory.Services;
	using Abstract.DataStorage;
	using Abstract.DataStorage.Local.Settings;
	using Abstract.DotNetFramework;
	using Models.ActiveDirectory;
	using Models.DataStorage.ActiveDirectory;
	using Models.DCComms;
	using Models.Events;

	/// <summary>
	/// The mechanism by which a given remote operation request is sent to and receieved from target DCs.
	/// </summary>
	/// <typeparam name="TRequest">The type of payload this transport expects in a request.</typeparam>
	/// <typeparam name="TResponse">The type of payload this transport expects in a response.</typeparam>
	/// <remarks>
	/// This uses an Active-Directory container as a transport mechanism to serialize request and response messages.
	/// The request is a command object that can be interpreted by the remote operation layer,
	/// and the response is containing whatever data the api requested.
	/// See <see cref="RemoteDcCommandRequest{TData}"/> and <see cref="RemoteDcCommandResponse{TData}"/>.
	/// </remarks>
	public interface IDomainControllerRemoteRequestSenderBase<TRequest, TResponse>
		where TRequest : class
		where TResponse : class
	{
		/// <summary>
		/// The op-code used to track request sends, responses, and failures.
		/// </summary>
		/// <remarks>
		/// This allows receivers of remote operation messages to match response messages to requests,
		/// or to identify that a given failed transport has only been observed on requests or responses of small payloads.
		/// This may mean that a DC was unable to write its response to the the shared storage, 
		/// or that the query could not be delivered. It can also indicate general connectivity issues, 
		/// failures in the shared storage layer, etc.
		/// </remarks>
		RemoteDcCommandOperationCode OpCode { get; }

		/// <summary>
		/// Raised when the operation has been initially queued to be sent, but before any I/O has occurred.
		/// </summary>
		event EventHandler BeginRequest;

		/// <summary>
		/// Raised when the operation has been dispatched to a specific DC/host.
		/// </summary>
		event EventHandler<RemoteOperationProgressEventArgs<TRequest, TResponse>> BeginHostRequest;

		/// <summary>
		/// Raised when the remote operation has been completed for a given DC/host.
		/// </summary>
		/// <remarks>
		/// Successful requests as well as timed-out and erred requests will trigger this event.
		/// </remarks>
		event EventHandler<RemoteOperationProgressEventArgs<TRequest,TResponse>> EndHostRequest;

		/// <summary>
		/// Raised when all operations are completed across the cluster after retry logic has been employed.
		/// </summary>
		event EventHandler EndRequest;

		/// <summary>
		/// Sends a request to a remote DC or Old Registry Center (ORC) or returns a timeout result.
		/// </summary>
		/// <param name="targetMachineId">The <see cref="GarsaviaAdServer.MachineId"/> of the DC / ORC to send the request to.</param>
		/// <param name="data">The remote operation request payload. The transport request must have already been serialized to this type.</param>
		/// <param name="timeout">Time-to-live of the operation itself.</param>
		/// <param name="cancelToken">Allows for the cancellation of the DC-communications pipeline when an application shuts down.
		/// This cancels a given request, triggering individual <see cref="EndHostRequest"/> events with
		/// exceptions of type <see cref="OperationCanceledException"/>.</param>
		/// <returns>Returns a processor that will execute the remote operation. 
		/// Attempting to synchronously get this value will block until execution completes.</returns>
		ITaskFunc<BroadcastActionResult<TResponse>> Send(string targetMachineId, TRequest data, TimeSpan timeout, CancellationToken cancelToken);

		/// <summary>
		/// Sends a request to a given collection of remote DCs and/or Old Registry Centers (ORCs).
		/// The returned collection of responses can be matched against targets by evaluating the
		/// <see cref="RemoteDcCommandResponse{TData}.ResponseHostId"/> property.
		/// or returns a timeout result.
		/// </summary>
		/// <param name="targetMachineIds">The specific DCs and ORCs to query.</param>
		/// <param name="data">Request payload. The transport request must have already been serialized to this type.</param>
		/// <param name="timeout">Time-to-live of the operation itself.</param>
		/// <param name="cancelToken">Allows for the cancellation of the DC-communications pipeline when an application shuts down.
		/// This cancels a given request, triggering individual <see cref="EndHostRequest"/> events with
		/// exceptions of type <see cref="OperationCanceledException"/></param>
		/// <returns>Returns a processor that will execute the remote operation. 
		/// Attempting to synchronously get this value will block until execution completes.</returns>
		ITaskFunc<BroadcastActionResult<TResponse>> Send(IEnumerable<string> targetMachineIds, TRequest data, TimeSpan timeout, CancellationToken cancelToken);

		/// <summary>
		/// Sends a request to all remote DCs and Old Registry Centers (ORCs)
		/// or returns a timeout result.
		/// </summary>
		/// <param name="data">Request payload. The transport request must have already been serialized to this type.</param>
		/// <param name="timeout">Time-to-live of the operation itself.</param>
		/// <param name="cancelToken">Allows for the cancellation of the DC-communications pipeline when an application shuts down.
		/// This cancels a given request, triggering individual <see cref="EndHostRequest"/> events with
		/// exceptions of type <see cref="OperationCanceledException"/></param>
		/// <returns>Returns a processor that will execute the remote operation. 
		/// Attempting to synchronously get this value will block until execution completes.</returns>
		ITaskFunc<BroadcastActionResult<TResponse>> Send(TRequest data, TimeSpan timeout, CancellationToken cancelToken);
	}
}
