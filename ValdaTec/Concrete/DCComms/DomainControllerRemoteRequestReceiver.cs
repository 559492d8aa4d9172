/*
 * Scans this machine's remote-command request container in Active Directory and processes, in
 * parallel, every request object whose cn does not start with FREE-. Each request runs on its own
 * task. Its blob is read as a RemoteDcCommandRequest, a live request goes to the handler the
 * factory returns for its OpCode, and an expired one has its response and request containers
 * released. The scan and all the tasks run inside one timed block, and the total elapsed time is
 * logged once they have all been awaited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DCComms;
using ValdaTec.Abstract.DCComms;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.DCComms
{
  public class DomainControllerRemoteRequestReceiver : IDomainControllerRemoteRequestReceiver
  {
    private readonly ITaskFactory taskFactory;
    private readonly IAdDataAccessProvider adDataAccessProvider;
    private readonly IAdTemporaryStorageProvider temporaryStorageProvider;
    private readonly IAdBlobReader blobReader;
    private readonly IDateTimeProvider dateTimeProvider;
    private readonly IMachinePersistentSettings persistentSettings;
    private readonly Func<IStopwatch> stopwatchFactory;
    private readonly ILoggerService logger;
    /// <summary>
    /// Maps an OpCode to the handler that runs it, and is called inside each request's task once
    /// for every request that has not expired.
    /// </summary>
    private readonly Func<RemoteDcCommandOperationCode, IRemoteOperationHandler> handlerFactory;

    public DomainControllerRemoteRequestReceiver(
      ITaskFactory taskFactory, 
      IAdDataAccessProvider adDataAccessProvider, 
      IAdTemporaryStorageProvider temporaryStorageProvider,
      IAdBlobReader blobReader,
      IDateTimeProvider dateTimeProvider,
      IMachinePersistentSettings persistentSettings,
      Func<IStopwatch> stopwatchFactory,
      ILoggerService logger,
      Func<RemoteDcCommandOperationCode, IRemoteOperationHandler> handlerFactory)
    {
      this.taskFactory = taskFactory;
      this.adDataAccessProvider = adDataAccessProvider;
      this.temporaryStorageProvider = temporaryStorageProvider;
      this.blobReader = blobReader;
      this.dateTimeProvider = dateTimeProvider;
      this.persistentSettings = persistentSettings;
      this.stopwatchFactory = stopwatchFactory;
      this.logger = logger;
      this.handlerFactory = handlerFactory;
    }

    public void ProcessPendingRemoteRequests(CancellationToken cancelToken)
    {
      var stopwatch = stopwatchFactory();
      stopwatch.ExecuteTimed(() =>
      {
        var taskActions = new List<ITaskAction>();

        // The container path is built from this machine's MachineId, so each machine reads only
        // its own queue of requests.
        var containerDn = AdContainerId.GarsaviaServerRemoteCommandRequests(persistentSettings.MachineId).DistinguishedName.ToString();

        var filterBuilder = new Models.Ldap.Filters.LdapFilterBuilder();
        // Not combined with StartsWith keeps every child except those whose cn begins with FREE-;
        // for example, FREE-12 is dropped and a cn of abc is kept.
        filterBuilder.AddCriterion("cn", Models.Ldap.Filters.LdapFilterCriterionOperator.Not | Models.Ldap.Filters.LdapFilterCriterionOperator.StartsWith, "FREE-");

        var filter = filterBuilder.Build();
        // Only cn is fetched and only the DNs are kept, and ToArray fixes the list before any task
        // starts.
        var requestContainerDns = adDataAccessProvider.GetChildObjects(containerDn, filter, new[] { "cn" }).Select(x => x.DistinguishedName).ToArray();

        foreach (var requestContainerDn in requestContainerDns)
        {
          // This backstop tests the DN prefix ignoring case, so CN=free-3 is skipped as well.
          if (requestContainerDn.StartsWith("CN=FREE-", StringComparison.CurrentCultureIgnoreCase))
          {
            //this shouldnt be necessary since we are filtering on cn to exclude these, but by chance if
            //something goes wrong we dont want to foolishly delete all the free slots we've allocated
            logger.Warn("GetChildObjects with filter [" + filter + "] returned a FREE container!!");
            continue;
          }

          // Each request gets its own task, and since the foreach variable is fresh on every
          // iteration, each closure sees its own DN.
          var taskAction = taskFactory.Run(() =>
          {
            // This catch keeps a failure on one request, such as an unreadable blob, inside its
            // own task, so the other requests still run.
            try
            {
              logger.Debug("Processing remote op: " + requestContainerDn);
              var requestPayload = blobReader.ReadBlob<RemoteDcCommandRequest<object>>(requestContainerDn);

              if (requestPayload != null)
              {
                // A request with no Expiration never expires; with Expiration at 10:00 and Now
                // exactly 10:00, the >= test already counts it as expired.
                var expired = requestPayload.Expiration != null && dateTimeProvider.Now >= requestPayload.Expiration.Value;

                if (!expired)
                {
                  //Create the handler to process this operation in a thread safe manner
                  var handler = handlerFactory(requestPayload.OpCode);

                  //Try to execute the operation. The response will be captured by the remote operation handler which can adaptively look up the requester's DN. 
                  handler.HandleOperation(requestContainerDn, requestPayload, cancelToken);
                }
                else
                {
                  // The response container is released before the request container, and each
                  // release has its own catch, so a failed first release does not stop the second.
                  try
                  {
                    logger.Debug("Remote op is expired");
                    // If ResponseContainer cannot be turned into a DN, the outer catch logs the
                    // error and neither container is released.
                    var responseContainerDn = new AdContainerId(requestPayload.ResponseContainer).DistinguishedName.ToString();

                    try
                    {
                      temporaryStorageProvider.ReleaseContainer(responseContainerDn);
                    }
                    //If this has already been cleaned up by the requester for example
                    catch (Exception releaseEx)
                    {
                      logger.Warn("Failed to release remote operation response container " + responseContainerDn + ": " + releaseEx.Message);
                    }

                    try
                    {
                      temporaryStorageProvider.ReleaseContainer(requestContainerDn); //remote operation request
                    }
                    //This struct may have already been cleaned up by the dc that requested this operation
                    catch (Exception releaseEx)
                    {
                      logger.Warn("Failed to release remote operation request container " + requestContainerDn + ": " + releaseEx.Message);
                    }
                  }
                  catch (Exception ex)
                  {
                    logger.Error(ex, "Failed to release remote operation request container: " + ex.Message);
                  }
                }
              }
              else
              {
                // A null payload is only logged, and its container is not released.
                logger.Debug("Remote op payload was NULL");
              }
            }
            catch (Exception ex)
            {
              logger.Error(ex, "Failed to process remote operation " + requestContainerDn + " : " + ex.Message);
            }
          });

          taskActions.Add(taskAction);
        }

        // Waiting here, inside the timed block, makes the logged time cover every task rather than
        // just their start.
        TaskHelpers.WhenAllTasksComplete(cancelToken, taskActions);
      });

      logger.Debug("Overall remote operation request processing took " + stopwatch.GetElapsedText());
    }
  }
}
