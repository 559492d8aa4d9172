namespace ValdaTec.Concrete.DCComms.RequestSenders
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using Abstract;
	using Abstract.ActiveDirectory;
	using Abstract.ActiveDirectory.Services;
	using Abstract.DataStorage;
	using Abstract.DataStorage.Local.Settings;
	using Abstract.DCComms.RequestSenders;
	using Abstract.DotNetFramework;
	using Models.ActiveDirectory;
	using Models.DataStorage.ActiveDirectory;
	using Models.DCComms;
	using Models.Events;

	using LocalEventArgs = System.EventArgs;

	/// <summary>
	/// Base implementation for remote DC request sending for distributed database management commands.
	/// </summary>
	/// <typeparam name="TRequest">Request payload DTO type.</typeparam>
	/// <typeparam name="TResponse">Response payload DTO type.</typeparam>
	public abstract class DomainControllerRemoteRequestSenderBase<TRequest, TResponse> : IDomainControllerRemoteRequestSenderBase<TRequest, TResponse> where TRequest : class where TResponse : class
	{
		#region Fields

		/// <summary>
		/// Used to create new tasks so that certain blocking operations can be done asynchronously.
		/// Specifically used so that broadcast operations can occur in parallel.
		/// </summary>
		private readonly ITaskFactory taskFactory;

		/// <summary>
		/// Data-access layer implementation used to work with Active-Directory containers.
		/// </summary>
		private readonly IAdDataAccessProvider adDataAccessProvider;

		/// <summary>
		/// Manages creation and deletion of containers.
		/// </summary>
		private readonly IAdTemporaryStorageProvider temporaryStorageProvider;

		/// <summary>
		/// Allows for the monitoring of given containers for change detection.
		/// </summary>
		private readonly IAdObjectChangeNotifier objectChangeNotifier;

		/// <summary>
		/// Reads blobs from the data-store.
		/// </summary>
		private readonly IAdBlobReader blobReader;

		/// <summary>
		/// Writes blobs to the data-store.
		/// </summary>
		private readonly IAdBlobWriter blobWriter;

		/// <summary>
		/// Provides access to host IDs and hostnames.
		/// </summary>
		private readonly ICompositeSettingsProvider settingsProvider;

		/// <summary>
		/// Provides current machine time.
		/// </summary>
		private readonly IDateTimeProvider dateTimeProvider;

		/// <summary>
		/// Provides access to host hostname and host-ID across functionality.
		/// </summary>
		private readonly IMachinePersistentSettings persistentSettings;

		/// <summary>
		/// Contains API calls necessary for working with the network.
		/// </summary>
		private readonly IDns dns;

		/// <summary>
		/// Creates new stopwatch objects used by implementation and subclasses 
		/// to track aggregate broadcast times as well as the network time for individual hosts.
		/// </summary>
		private readonly Func<IStopwatch> stopwatchFactory;

		/// <summary>
		/// Provides logging interfaces: local-disk. etc.
		/// </summary>
		private readonly ILoggerService logger;

		/// <summary>
		/// Used to update local indexes, flush AD caches, etc.
		/// </summary>
		private readonly IReplicationExecutor replicationExecutor;

		/// <summary>
		/// Creates new, manual-reset event wait handles.
		/// </summary>
		private readonly Func<IManualResetEvent> manualResetEventFactory;

		/// <summary>
		/// Contains references to manual-reset event wait-handles.
		/// Individual <see cref="IManualResetEvent.Set"/> handles are triggered by
		/// the delivery of remote operation responses detected via change notification.
		/// </summary>
		private readonly Dictionary<string, IManualResetEvent> changeDetectedEvents = new Dictionary<string, IManualResetEvent>(StringComparer.CurrentCultureIgnoreCase);

		#endregion

		#region Constructor

		/// <summary>
		/// Constructor for a remote request sender to work with DCs.
		/// </summary>
		/// <param name="taskFactory">See <see cref="ITaskFactory"/>.</param>
		/// <param name="adDataAccessProvider">See <see cref="IAdDataAccessProvider"/>.</param>
		/// <param name="temporaryStorageProvider">See <see cref="IAdTemporaryStorageProvider"/>.</param>
		/// <param name="objectChangeNotifier">See <see cref="IAdObjectChangeNotifier"/>.</param>
		/// <param name="blobReader">See <see cref="IAdBlobReader"/>.</param>
		/// <param name="blobWriter">See <see cref="IAdBlobWriter"/>.</param>
		/// <param name="settingsProvider">See <see cref="ICompositeSettingsProvider"/>.</param>
		/// <param name="dateTimeProvider">See <see cref="IDateTimeProvider"/>.</param>
		/// <param name="persistentSettings">See <see cref="IMachinePersistentSettings"/>.</param>
		/// <param name="dns">See <see cref="IDns"/>.</param>
		/// <param name="stopwatchFactory">Function called to generate stopwatch-derived instances. See <see cref="IStopwatch"/>.</param>
		/// <param name="logger">See <see cref="ILoggerService"/>.</param>
		/// <param name="replicationExecutor">See <see cref="IReplicationExecutor"/>.</param>
		/// <param name="manualResetEventFactory">Creates new instances of <see cref="IManualResetEvent"/>. Used for change-detection mechanisms in individual requests.</param>
		protected DomainControllerRemoteRequestSenderBase(
			ITaskFactory taskFactory,
			IAdDataAccessProvider adDataAccessProvider,
			IAdTemporaryStorageProvider temporaryStorageProvider,
			IAdObjectChangeNotifier objectChangeNotifier,
			IAdBlobReader blobReader,
			IAdBlobWriter blobWriter,
			ICompositeSettingsProvider settingsProvider,
			IDateTimeProvider dateTimeProvider,
			IMachinePersistentSettings persistentSettings,
			IDns dns,
			Func<IStopwatch> stopwatchFactory,
			ILoggerService logger,
			IReplicationExecutor replicationExecutor,
			Func<IManualResetEvent> manualResetEventFactory)
		{
			this.taskFactory = taskFactory;
			this.adDataAccessProvider = adDataAccessProvider;
			this.temporaryStorageProvider = temporaryStorageProvider;
			this.objectChangeNotifier = objectChangeNotifier;
			this.blobReader = blobReader;
			this.blobWriter = blobWriter;
			this.settingsProvider = settingsProvider;
			this.dateTimeProvider = dateTimeProvider;
			this.persistentSettings = persistentSettings;
			this.dns = dns;
			this.stopwatchFactory = stopwatchFactory;
			this.logger = logger;
			this.replicationExecutor = replicationExecutor;
			this.manualResetEventFactory = manualResetEventFactory;
		}

		#endregion

		#region Properties

		/// <summary>
		/// The transport and logic code uniquely assigned to requests.
		/// </summary>
		public abstract RemoteDcCommandOperationCode
			OpCode { get; }

		#endregion

		#region Events

		/// <summary>
		/// See <see cref="IDomainControllerRemoteRequestSenderBase{TRequest,TResponse}.BeginRequest"/>.
		/// </summary>
		public event EventHandler
			BeginRequest;

		/// <summary>
		/// See <see cref="IDomainControllerRemoteRequestSenderBase{TRequest,TResponse}.BeginHostRequest"/>.
		/// </summary>
		public event EventHandler<RemoteOperationProgressEventArgs<TRequest, TResponse>>
			BeginHostRequest;

		/// <summary>
		/// See <see cref="IDomainControllerRemoteRequestSenderBase{TRequest,TResponse}.EndHostRequest"/>.
		/// </summary>
		public event EventHandler<RemoteOperationProgressEventArgs<TRequest, TResponse>>
			EndHostRequest;

		/// <summary>
		/// See <see cref="IDomainControllerRemoteRequestSenderBase{TRequest,TResponse}.EndRequest"/>.
		/// </summary>
		public event EventHandler
			EndRequest;

		#endregion

		#region Sending

		/// <summary>
		/// See <see cref="IDomainControllerRemoteRequestSenderBase{TRequest,TResponse}.Send(string,TRequest,TimeSpan,CancellationToken)"/>.
		/// </summary>
		public ITaskFunc<BroadcastActionResult<TResponse>> Send(string targetMachineId, TRequest data, TimeSpan timeout, CancellationToken cancelToken)
		{
			return Send(new[] {targetMachineId}, data, timeout, cancelToken);
		}

		/// <summary>
		/// See <see cref="IDomainControllerRemoteRequestSenderBase{TRequest,TResponse}.Send(IEnumerable{string},TRequest,TimeSpan,CancellationToken)"/>.
		/// </summary>
		public ITaskFunc<BroadcastActionResult<TResponse>> Send(IEnumerable<string> targetMachineIds, TRequest data, TimeSpan timeout, CancellationToken cancelToken)
		{
			return taskFactory.Run(() =>
			{
				var stopwatch = stopwatchFactory();

				var result = stopwatch.ExecuteTimed(() =>
				{
					var servers = GetServers(targetMachineIds);
					var hostnameLookup = GetHostnameLookup(servers);
					var serverIds = GetServerContainerIds(servers);

					return SendRemoteOperationRequestsAndAwaitResponses(data, serverIds, hostnameLookup, timeout, cancelToken);
				});

				logger.Info(string.Format("Remote Operation {0}, in aggregate, took {1}", OpCode, stopwatch.GetElapsedText()));

				if(result.TransportError != null)
				{
					return new BroadcastActionResult<TResponse>(stopwatch.Elapsed, result.TransportError);
				}

				return new BroadcastActionResult<TResponse>(stopwatch.Elapsed, result.ResultItems);
			});
		}

		/// <summary>
		/// See <see cref="IDomainControllerRemoteRequestSenderBase{TRequest,TResponse}.Send(TRequest,TimeSpan,CancellationToken)"/>.
		/// </summary>
		public ITaskFunc<BroadcastActionResult<TResponse>> Send(TRequest data, TimeSpan timeout, CancellationToken cancelToken)
		{
			return taskFactory.Run(() =>
			{
				var stopwatch = stopwatchFactory();

				var result = stopwatch.ExecuteTimed(() =>
				{
					var servers = GetServers();
					var hostnameLookup = GetHostnameLookup(servers);
					var serverIds = GetServerContainerIds(servers);

					return SendRemoteOperationRequestsAndAwaitResponses(data, serverIds, hostnameLookup, timeout, cancelToken);
				});

				logger.Info(string.Format("Remote Operation {0}, in aggregate, took {1}", OpCode, stopwatch.GetElapsedText()));

				if (result.TransportError != null)
				{
					return new BroadcastActionResult<TResponse>(stopwatch.Elapsed, result.TransportError);
				}

				return new BroadcastActionResult<TResponse>(stopwatch.Elapsed, result.ResultItems);
			});
		}

		/// <summary>
		/// Creates AD container ID objects from AD servers.
		/// </summary>
		private IReadOnlyList<AdContainerId> GetServerContainerIds(IReadOnlyList<GarsaviaAdServer> targetMachines)
		{
			return targetMachines.Select(x => AdContainerId.GarsaviaServer(x.MachineId)).ToArray();
		}

		/// <summary>
		/// Gets a collection of all AD servers.
		/// </summary>
		private IReadOnlyList<GarsaviaAdServer> GetServers()
		{
			return settingsProvider.GetServerContainers(true, true, true);
		}

		/// <summary>
		/// Gets a collection of a specific subset of servers.
		/// </summary>
		private IReadOnlyList<GarsaviaAdServer> GetServers(IEnumerable<string> machineIds)
		{
			var results = new List<GarsaviaAdServer>();

			foreach(var machineId in machineIds)
			{
				var result = adDataAccessProvider.ReadUrlPayload<GarsaviaAdServer>(AdContainerId.GarsaviaServer(machineId).DistinguishedName.ToString());

				if (result != null)
				{
					results.Add(result);
				}
			}

			return results;
		}

		/// <summary>
		/// Generates a lookup from machine-IDs to hostnames.
		/// </summary>
		private Dictionary<string, string> GetHostnameLookup(IReadOnlyList<GarsaviaAdServer> servers)
		{
			var result = new Dictionary<string, string>();

			foreach(var server in servers)
			{
				if (!result.ContainsKey(server.MachineId))
				{
					result.Add(server.MachineId, server.ServerName);
				}
			}

			return result;
		}

		/// <summary>
		/// Creates a new remote operation request. Does not attempt to send it or block.
		/// </summary>
		/// <param name="serverContainerId">AD container identifying the target DC to request from.</param>
		/// <param name="targetHost">Hostname of the target DC to request from.</param>
		/// <param name="payload">Inner-request data-payload object.</param>
		/// <param name="timeout">Hold-on time for requests and operations. Operations must complete within this long.</param>
		/// <returns>Properly initialized <see cref="RemoteDcCommandRequest{TData}"/> object.</returns>
		private Tuple<string, RemoteDcCommandRequest<TRequest>> CreateRequest(AdContainerId serverContainerId, string targetHost, TRequest payload, TimeSpan timeout)
		{
			// We need to create the container that the target server will monitor for our request and the one that we will monitor for its response
			var requestContainerId = AdContainerId.GarsaviaServerRemoteCommandRequests(serverContainerId.DistinguishedName.Name);
			var requestContainer = new AdContainerId(temporaryStorageProvider.AllocateContainer(requestContainerId.DistinguishedName.ToString(), persistentSettings.MachineId));

			var responseContainerId = AdContainerId.GarsaviaServerRemoteCommandResponses(serverContainerId.DistinguishedName.Name);
			var responseContainer = new AdContainerId(temporaryStorageProvider.AllocateContainer(responseContainerId.DistinguishedName.ToString(), persistentSettings.MachineId));

			// we then need to build a request that our target will see
			var request = new RemoteDcCommandRequest<TRequest>();

			request.RequestId = requestContainer.DistinguishedName.Name;
			request.Timestamp = dateTimeProvider.Now;
			request.Expiration = request.Timestamp.Value.Add(timeout);
			request.OpCode = OpCode;
			request.TargetHost = targetHost;
			request.TargetHostId = serverContainerId.DistinguishedName.Name;
			request.RequestingHost = dns.GetLocalHostName();
			request.RequestingHostId = persistentSettings.MachineId;
			request.ResponseContainer = responseContainer.DistinguishedName.ToString();
			request.RequestPayload = payload;

			return new Tuple<string, RemoteDcCommandRequest<TRequest>>(
				 requestContainer.DistinguishedName.ToString(),
				 request);
		}

		/// <summary>
		/// Registers for change notification on the response container, writes the request and pushes it out via replication.
		/// </summary>
		/// <param name="request">Encapsulated request to DC.</param>
		/// <param name="requestLdap">DN to the container that the request is written to (not the response container).</param>
		/// <param name="cancelToken">Allows for the abortion of a given operation. This op asserts immediate cessation.</param>
		private void SendRequest(RemoteDcCommandRequest<TRequest> request, string requestLdap, CancellationToken cancelToken)
		{
			objectChangeNotifier.RegisterChangeEventHandler(request.ResponseContainer, HandleResponseContainerChange);
			objectChangeNotifier.ListenForContainerDataChangesBaseScope(request.ResponseContainer);

			blobWriter.WriteBlob(requestLdap, request);
			replicationExecutor.ForceReplication(cancelToken, Models.ReplicationDirection.Push, true);
		}

		/// <summary>
		/// Looks for a remote operation response from a given target based upon the supplied wait handle and request.
		/// </summary>
		/// <param name="request">Encapsulated request to DC.</param>
		/// <param name="timeout">Given maximum time that a response can take to be returned.</param>
		/// <param name="cancelToken">Allows for the abortion of a given operation. This op asserts immediate cessation.</param>
		/// <param name="stopwatch">Gets the amount of aggregate time that this response has taken.</param>
		/// <param name="changeDetectedEvent">Contains the various state flags necessary for timeout, change-detection
		/// and event-cancellation logic used to ensure the app is able to achieve responsive, cancellable communications
		/// regardless of how aggressively the metadata is forced to replicate.</param>
		private RemoteDcCommandResponse<TResponse> ReadResponse(RemoteDcCommandRequest<TRequest> request, TimeSpan timeout, CancellationToken cancelToken, IStopwatch stopwatch, IManualResetEvent changeDetectedEvent)
		{
			replicationExecutor.ForceReplication(cancelToken, Models.ReplicationDirection.Pull, true);

			while(true)
			{
				// we may generate replication traffic on the local DC. We don't necessarily need to wait for
				// change notification, because it may have an action triggered in a remote DC. This replication traffic
				// ensures that it doesn't ever take much longer than a handful of seconds before we get a chance to see an object update.

				if(stopwatch.Elapsed >= timeout | cancelToken.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(100)))
					break;

				if(changeDetectedEvent.WaitOne(TimeSpan.FromMilliseconds(100)))
				{
					var responseContainerExists = adDataAccessProvider.ObjectExists(request.ResponseContainer);

					if(responseContainerExists)
					{
						logger.Debug("Change detected, attempting to read response: " + request.ResponseContainer);
						var response = blobReader.ReadBlob<RemoteDcCommandResponse<TResponse>>(request.ResponseContainer);
						if(response != null)
						{
							return response;
						}

						logger.Debug("Container exists, but blob cannot be read: " + request.ResponseContainer);
					}
					else
					{
						logger.Debug("Change detected, but blob container does not exist: " + request.ResponseContainer);
					}
				}
				else
				{
					replicationExecutor.ForceReplication(cancelToken, Models.ReplicationDirection.Pull, true);
				}
			}

			if(cancelToken.IsCancellationRequested)
			{
				throw new TimeoutException("Remote operation aborted.");
			}

			throw new TimeoutException("Timeout waiting for remote operation response.");
		}

		/// <summary>
		/// The handler that will receive change notifications from all remote calls at all times.
		/// </summary>
		private void HandleResponseContainerChange(AdObjectChangedEventArgs args)
		{
			logger.Debug("HandleResponseContainerChange Received change: " + args.DistinguishedName);
			lock(changeDetectedEvents)
			{
				IManualResetEvent changeDetectedEvent;

				if (changeDetectedEvents.TryGetValue(LdapStringUtils.EnsureDnDoesNotHaveProtocol(args.DistinguishedName), out changeDetectedEvent))
				{
					logger.Debug("HandleResponseContainerChange setting event changeDetectedEvent: " + args.DistinguishedName);
					changeDetectedEvent.Set();
				}
			}
		}

		/// <summary>
		/// Deletes utilized containers folling a request/response.
		/// </summary>
		private void TryReleaseContainers(string request, string response)
		{
			// after we have the response, delete the containers
			try
			{
				temporaryStorageProvider.ReleaseContainer(response);
			}
			catch (Exception ex)
			{
				logger.Warn("Failed to release remote operation response container " + response + ": " + ex.Message);
			}

			try
			{
				temporaryStorageProvider.ReleaseContainer(request);
			}
			catch (Exception ex)
			{
				logger.Warn("Failed to release remote operation request container " + request + ": " + ex.Message);
			}
		}

		/// <summary>
		/// Synchronously waits for all remote tasks to complete, 
		/// </summary>
		private IReadOnlyList<RemoteDcCommandResponse<T>> CollectResults<T>(IReadOnlyList<ITaskFunc<RemoteDcCommandResponse<T>>> requestTasks) where T : class
		{
			var result = new List<RemoteDcCommandResponse<T>>();

			foreach (var task in requestTasks)
			{
				if(task.Result != null)
				{
					if(task.Result.ErrorPayload != null)
					{
						logger.Warn("Remote operation request to " + task.Result.ResponseHost + " failed:" +
						            Environment.NewLine + "Exception Type: " + task.Result.ErrorPayload.ErrorType +
						            Environment.NewLine + "Message: " + task.Result.ErrorPayload.ErrorMessage +
						            Environment.NewLine + "Stacktrace:" + task.Result.ErrorPayload.CallStack);
					}

					result.Add(task.Result);
				}
			}

			return result;
		}

		/// <summary>
		/// Performs the actual work for a given broadcast remote operation.
		/// </summary>
		/// <param name="payload">DTO for sending the transport request.</param>
		/// <param name="targetServerIds">AD containers for the servers that will be addressed.</param>
		/// <param name="hostnameLookup">Needed to report human readable hostnames with results.</param>
		/// <param name="timeout">Total operation time to use.</param>
		/// <param name="cancelToken">Allows for interruption/synchronous shutdown of requests during application lifetime.</param>
		/// <returns>Collection of responses from distributed databases.</returns>
		private BroadcastActionResult<TResponse> SendRemoteOperationRequestsAndAwaitResponses(TRequest payload, IEnumerable<AdContainerId> targetServerIds, 
			Dictionary<string, string> hostnameLookup, TimeSpan timeout, CancellationToken cancelToken)
		{
			// inform user-code of initial aggregate event.
			if(BeginRequest != null)
			{
				BeginRequest(this, LocalEventArgs.Empty);
			}

			try
			{
				var requestTasks = new List<ITaskFunc<RemoteDcCommandResponse<TResponse>>>();

				// we first create all the requests and send them out
				var requestData = new List<Tuple<AdContainerId, string>>();
				foreach(var targetServerId in targetServerIds)
				{
					requestData.Add(new Tuple<AdContainerId, string>(targetServerId, hostnameLookup[targetServerId.DistinguishedName.Name]));
				}

				// We sort the lobbies in hostname order. This is required so that the "BeginHostRequest" and "EndHostRequest"
				// events are received in the same order that the UI expects.
				requestData = requestData.OrderBy(x => x.Item2).ToList();

				var hostnames = requestData.Select(x => x.Item2).ToArray();

				var collectedResults = new List<RemoteDcCommandResponse<TResponse>>();

				foreach (var host in requestData)
				{
					if(cancelToken.IsCancellationRequested)
					{
						break;
					}

					var task = taskFactory.Run(() =>
					{
						// We initialize the result here so that it can be accessed outside of the stopwatch.ExecuteTimed() call. Stopwatch keeps track of response times.
						RemoteDcCommandResponse<TResponse> response = null;

						// We force copies of the target host and request because the delegates happen at an indeterminate time.
						var targetHost = host.Item2;
						var requestInfo = CreateRequest(host.Item1, targetHost, payload, timeout);
						var requestLdapQuery = requestInfo.Item1;
						var request = requestInfo.Item2;

						// we grab a copy of the responses to be returned here so that we can ensure that there are no deadlock events triggered by user code.
						RemoteDcCommandResponse<TResponse>[] responses;

						lock (collectedResults)
						{
							responses = collectedResults.ToArray();
						}
						
						// this event gets triggered any time that a target host is about to be the subject of an "invoke" request
						logger.Debug("Fire BeginHostRequest for " + request.TargetHost);
						BeginHostRequest?.Invoke(this, new RemoteOperationProgressEventArgs<TRequest, TResponse>(hostnames, responses, request));

						// we create a stopwatch to keep track of the the amount of time we have been waiting for this call to complete
						var stopwatch = stopwatchFactory();

						stopwatch.ExecuteTimed(() =>
						{
							// we create a ResetEvent and insert it into a list that will be monitored by the global notify callback
							var changeDetectedEvent = manualResetEventFactory();
							lock(changeDetectedEvents)
							{
								changeDetectedEvents.Add(LdapStringUtils.EnsureDnDoesNotHaveProtocol(request.ResponseContainer), changeDetectedEvent);
							}

							try
							{
								SendRequest(request, requestLdapQuery, cancelToken);
								response = ReadResponse(request, timeout, cancelToken, stopwatch, changeDetectedEvent);
							}
							catch (Exception ex)
							{
								response = new RemoteDcCommandResponse<TResponse>();
								response.Timestamp = dateTimeProvider.Now;
								CopyRequestPropsToResponse(request, response);

								if (!cancelToken.IsCancellationRequested)
								{
									logger.Error(ex,
										string.Format("Local transport error while performing remote operation {0} to {1}: {2}",
											request.OpCode, request.TargetHost, ex.Message));

									response.TransportError = ex;
								}
							}

							Cleanup(requestLdapQuery, request);
						});

						response.Duration = stopwatch.Elapsed;

						lock (collectedResults)
						{
							collectedResults.Add(response);
							responses = collectedResults.ToArray();
						}

						logger.Debug("Fire EndHostRequest for " + request.TargetHost);
						EndHostRequest?.Invoke(this, new RemoteOperationProgressEventArgs<TRequest, TResponse>(hostnames, responses, request));

						return response;
					});

					requestTasks.Add(task);
				}

				TaskHelpers.WhenAllTasksComplete(cancelToken, requestTasks);
				var results = this.CollectResults<TResponse>(requestTasks);

				return new BroadcastActionResult<TResponse>(TimeSpan.Zero, results);
			}
			catch(Exception ex)
			{
				logger.Error(ex, "Local transport error while performing remote operations: " + ex.Message);
				return new BroadcastActionResult<TResponse>(TimeSpan.Zero, ex);
			}
			finally
			{
				if(EndRequest != null)
				{
					EndRequest(this, LocalEventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Cleans up a given remote operation request, disposing of supporting objects.
		/// </summary>
		private void Cleanup(string requestLdapQuery, RemoteDcCommandRequest<TRequest> request)
		{
			TryCancelChangeDetection(request.ResponseContainer);
			TryReleaseContainers(requestLdapQuery, request.ResponseContainer);
		}

		/// <summary>
		/// Cleans up change notification on the supplied container.
		/// </summary>
		private void TryCancelChangeDetection(string responseContainerLdap)
		{
			try
			{
				objectChangeNotifier.UnregisterChangeEventHandler(responseContainerLdap, HandleResponseContainerChange);

				lock(changeDetectedEvents)
				{
					var normalizedName = LdapStringUtils.EnsureDnDoesNotHaveProtocol(responseContainerLdap);

					IManualResetEvent changeDetectedEvent;

					if (changeDetectedEvents.TryGetValue(normalizedName, out changeDetectedEvent))
					{
						changeDetectedEvent.Dispose();
						changeDetectedEvents.Remove(normalizedName);
					}
				}
			}
			catch(Exception ex)
			{
				logger.Warn("Failed to cancel change detection on container " + responseContainerLdap + ": " + ex.Message);
			}
		}
		
		/// <summary>
		/// Copies necessary fields from a request to a response. Response will be returned to the command initiator from the target DC.
		/// </summary>
		private void CopyRequestPropsToResponse(RemoteDcCommandRequest<TRequest> request, RemoteDcCommandResponse<TResponse> response)
		{
			response.RequestId = request.RequestId;
			response.OpCode = request.OpCode;
			response.ResponseHost = request.TargetHost;
			response.ResponseHostId = request.TargetHostId;
			response.RequestHost = request.RequestingHost;
			response.RequestHostId = request.RequestingHostId;
		}

		#endregion
	}
}
