using System.Threading;

using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.DCComms
{
  /// <summary>Answers a ping: the response itself (this server, its time) is the answer.</summary>
  public class PingRemoteOperationHandler : RemoteOperationHandlerBase
  {
    public PingRemoteOperationHandler(IAdBlobWriter blobWriter, IDateTimeProvider dateTimeProvider,
      IMachinePersistentSettings persistentSettings, IDns dns, ILoggerService logger)
      : base(blobWriter, dateTimeProvider, persistentSettings, dns, logger)
    {
    }

    protected override object Execute(object requestPayload, CancellationToken cancelToken)
    {
      return null;
    }
  }
}
