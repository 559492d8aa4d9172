/*
 * Finds the host name of a domain controller for a domain, defaulting to the domain the machine is
 * joined to as reported over WMI. Results are cached per domain name for the span set by the
 * LocatedDomainController policy. On a miss, a standalone AD session for that domain is opened and
 * asked which DC it connected to, and the session is disposed afterwards.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Models;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Concrete.ActiveDirectory.Services
{
    /// <summary>
    /// Aggregates all ActiveDirectory server name fetch / locate services
    /// </summary>
    public class DomainControllerFinder : IDomainControllerFinder
    {
        private readonly IWmiQueryProvider wmiQueryProvider;
        private readonly IDataCache cache;
        private readonly IDataCachingPolicy cachePolicy;
        private readonly ILoggerService logger;
        private readonly IAdDataAccessSessionManager adSessionManager;

        public DomainControllerFinder(IWmiQueryProvider wmiQueryProvider, IDataCache cache,
            IDataCachingPolicy cachePolicy, ILoggerService logger, IAdDataAccessSessionManager adSessionManager)
        {
            this.cachePolicy = cachePolicy;
            this.cache = cache;
            this.wmiQueryProvider = wmiQueryProvider;
            this.logger = logger;
            this.adSessionManager = adSessionManager;
        }

        public string FindFirstDomainController(string domainName = null)
        {
            // A null, empty or whitespace name is swapped for the joined domain before the key is
            // built. The default case and an explicit, identical joined-domain name therefore
            // share one cache entry.
            if (string.IsNullOrWhiteSpace(domainName))
            {
                domainName = this.wmiQueryProvider.GetJoinedDomainName();
            }

            string cacheKey = $"located-dc-{domainName}";

            return cache
                .GetItemInsertIfMiss(cacheKey, () => FindFirstDomainControllerInternal(domainName), cachePolicy.LocatedDomainController);
        }

        private string FindFirstDomainControllerInternal(string domainName)
        {
            using (var dataAccessSession = this.adSessionManager.CreateStandaloneSession(domainName))
            {
                string primaryAddress = dataAccessSession.GetConnectedDcHostName();

                // A blank host name is only logged as a warning and is still returned, so callers
                // must handle an empty result.
                if (string.IsNullOrWhiteSpace(primaryAddress))
                    logger.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.ServerDetection,
                        "UNABLE TO LOCATE A WRITABLE DOMAIN CONTROLLER!");

                return primaryAddress;
            }
        }
    }
}
