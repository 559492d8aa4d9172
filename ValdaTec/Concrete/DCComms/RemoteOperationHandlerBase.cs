using System;
using System.Threading;

using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DCComms;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.DCComms;

namespace ValdaTec.Concrete.DCComms
{
  /// <summary>
  /// Carries out one remote operation request of another domain controller and writes the answer (or the error) to
  /// the response container the request names, where the requester waits for it.
  /// </summary>
  public abstract class RemoteOperationHandlerBase : IRemoteOperationHandler
  {
    private readonly IAdBlobWriter blobWriter;
    private readonly IDateTimeProvider dateTimeProvider;
    private readonly IMachinePersistentSettings persistentSettings;
    private readonly IDns dns;

    protected RemoteOperationHandlerBase(IAdBlobWriter blobWriter, IDateTimeProvider dateTimeProvider,
      IMachinePersistentSettings persistentSettings, IDns dns, ILoggerService logger)
    {
      this.blobWriter = blobWriter;
      this.dateTimeProvider = dateTimeProvider;
      this.persistentSettings = persistentSettings;
      this.dns = dns;
      Logger = logger;
    }

    protected ILoggerService Logger { get; }

    public void HandleOperation(string ldapQuery, RemoteDcCommandRequest<object> untypedRequest, CancellationToken cancelToken)
    {
      var response = new RemoteDcCommandResponse<object>
      {
        RequestId = untypedRequest.RequestId,
        RequestHost = untypedRequest.RequestingHost,
        RequestHostId = untypedRequest.RequestingHostId,
        ResponseHost = dns.GetLocalHostName(),
        ResponseHostId = persistentSettings.MachineId,
        OpCode = untypedRequest.OpCode
      };

      try
      {
        response.ResponsePayload = Execute(untypedRequest.RequestPayload, cancelToken);
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Remote operation " + untypedRequest.OpCode + " from " + untypedRequest.RequestingHost + " failed: " + ex.Message);
        response.ErrorPayload = new RemoteDcCommandError(ex.GetType().FullName, ex.Message, ex.StackTrace);
      }

      response.Timestamp = dateTimeProvider.Now;
      blobWriter.WriteBlob(untypedRequest.ResponseContainer, response);
      Logger.Debug("Answered remote operation " + ldapQuery + " in " + untypedRequest.ResponseContainer);
    }

    /// <summary>Does the work of the operation; what it returns is the response's payload.</summary>
    protected abstract object Execute(object requestPayload, CancellationToken cancelToken);
  }
}
