/*
 * Gives access to a cached, lazily loaded result of checking Active Directory server versions. The
 * first read of ServerVersions builds the cached value under a lock. It hands the factory a loader
 * that calls the directory services, along with the policy's changes-often period, and later reads
 * get the same instance.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using System.Threading.Tasks;

namespace ValdaTec.Concrete.DataStorage
{
    public class VolatileCache : IVolatileCache
    {
        private readonly ILazyLoadedCachedValueFactory lazyLoadedCachedValueFactory;
        private readonly IDataCachingPolicy dataCachingPolicy;
        private readonly IActiveDirectoryServices adServices;
        private readonly ILoggerService loggerService;
        /// <summary>
        /// Null until EnsureInitialized runs, so it is read only through ServerVersions.
        /// </summary>
        private ILazyLoadedCachedValue<AdServerVersionCheckResult> serverVersions;
        private bool initialized = false;
        private readonly object syncObj = new object();

        public VolatileCache(ILazyLoadedCachedValueFactory lazyLoadedCachedValueFactory, IDataCachingPolicy dataCachingPolicy, IActiveDirectoryServices adServices, ILoggerService loggerService)
        {
            this.lazyLoadedCachedValueFactory = lazyLoadedCachedValueFactory;
            this.dataCachingPolicy = dataCachingPolicy;
            this.adServices = adServices;
            this.loggerService = loggerService;
        }

        public ILazyLoadedCachedValue<AdServerVersionCheckResult> ServerVersions
        {
            get
            {
                EnsureInitialized();
                return serverVersions;
            }
        }

        private void EnsureInitialized()
        {
            // The lock makes concurrent first reads create one cached value; without it two
            // threads could both see initialized false and each call Create.
            lock (syncObj)
            {
                if (!initialized)
                {
                    serverVersions = lazyLoadedCachedValueFactory.Create(
                    LoadServerVersions,
                    dataCachingPolicy.ChangesOftenPeriod);

                    initialized = true;
                }
            }
        }

        private Task<AdServerVersionCheckResult> LoadServerVersions()
        {
            loggerService.Trace($"Enter {GetType().Name}.{nameof(LoadServerVersions)}");
            // The check runs synchronously on the calling thread; Task.FromResult only wraps the
            // finished result to match the loader's Task signature.
            return Task.FromResult(adServices.CheckServerVersions());
        }
    }
}
