using System;
using System.Threading;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch.Enumeration;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.EntitySearch;

namespace ValdaTec.Concrete.EntitySearch.Enumeration
{
    /// <summary>
    /// The policy user enumeration seen as the list of monitored (protected) users: every user of the domain that an
    /// enabled monitoring policy applies to.
    /// </summary>
    public class MonitoredUserEnumerator : PolicyUserEnumerator, IMonitoredUserEnumerator
    {
        public MonitoredUserEnumerator(IAdDataAccessProvider adDataAccessProvider, IActiveDirectoryUserLoader userLoader,
            ILoggerService loggerService, Func<IStopwatch> stopwatchFactory)
            : base(adDataAccessProvider, userLoader, loggerService, stopwatchFactory)
        {
        }

        public void DiscoverAllProtectedDomainUsers(SelmeRioSharedSettings settings,
            IAdAccessIssueStatusReporter ldapObjectSkipper,
            CancellationToken cancelToken,
            Action<ActiveDirectoryUser> userFoundAction)
        {
            DiscoverAllEligibleDomainUsers(settings, ldapObjectSkipper, cancelToken, userFoundAction);
        }
    }
}
