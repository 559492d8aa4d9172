using System.Threading;

using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.DCComms
{
  /// <summary>
  /// Drops this server's cached copy of an AD container's data (the request's payload is the container's DN), or the
  /// whole data cache when the request names no container.
  /// </summary>
  public class InvalidateCacheRemoteOperationHandler : RemoteOperationHandlerBase
  {
    private readonly IDataCacheItemInvalidator cacheItemInvalidator;
    private readonly IDataCache cache;

    public InvalidateCacheRemoteOperationHandler(IAdBlobWriter blobWriter, IDateTimeProvider dateTimeProvider,
      IMachinePersistentSettings persistentSettings, IDns dns, ILoggerService logger,
      IDataCacheItemInvalidator cacheItemInvalidator, IDataCache cache)
      : base(blobWriter, dateTimeProvider, persistentSettings, dns, logger)
    {
      this.cacheItemInvalidator = cacheItemInvalidator;
      this.cache = cache;
    }

    protected override object Execute(object requestPayload, CancellationToken cancelToken)
    {
      var dn = requestPayload?.ToString();
      if (string.IsNullOrWhiteSpace(dn))
      {
        Logger.Debug("Remote request: clearing the data cache");
        cache.RemoveAll();
      }
      else
      {
        cacheItemInvalidator.InvalidateCachedContainerItem(dn);
      }

      return null;
    }
  }
}
