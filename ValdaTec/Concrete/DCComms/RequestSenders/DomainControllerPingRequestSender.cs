/*
 * Sends ping commands to remote domain controllers through the generic request sender, and differs
 * from it only in the operation code it supplies.
 */
using System;

using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DCComms.RequestSenders;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.DCComms;

namespace ValdaTec.Concrete.DCComms.RequestSenders
{
  /// <summary>
  /// Using object for both payload types means a ping carries untyped request and response data.
  /// </summary>
  public class DomainControllerPingRequestSender : DomainControllerRemoteRequestSenderBase<object, object>, IDomainControllerPingRequestSender
  {
    /// <summary>
    /// All fourteen dependencies go straight to the base constructor, and nothing is stored here.
    /// </summary>
    public DomainControllerPingRequestSender(ITaskFactory taskFactory,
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

      : base(taskFactory, adDataAccessProvider, temporaryStorageProvider, objectChangeNotifier, blobReader, blobWriter, settingsProvider, dateTimeProvider, persistentSettings, dns, stopwatchFactory, logger, replicationExecutor, manualResetEventFactory)
    {

    }

    /// <summary>
    /// Overrides the base OpCode with Ping; the receiving side chooses a handler by the OpCode it
    /// reads from a request.
    /// </summary>
    public override RemoteDcCommandOperationCode OpCode => RemoteDcCommandOperationCode.Ping;
  }
}
