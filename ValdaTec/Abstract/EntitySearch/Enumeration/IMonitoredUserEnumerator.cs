using System;
using System.Threading;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.EntitySearch;
using ValdaTec.Models.EntitySearch.Enumeration;

namespace ValdaTec.Abstract.EntitySearch.Enumeration
{
    /// <summary>
    /// Finds every domain user a monitoring policy applies to, each with its effective policy and monitoring data.
    /// </summary>
    public interface IMonitoredUserEnumerator
    {
        event EventHandler<StatusUpdateEventArgs> StatusUpdate;

        bool NoThrottle { get; set; }

        void DiscoverAllProtectedDomainUsers(SelmeRioSharedSettings settings,
            IAdAccessIssueStatusReporter ldapObjectSkipper,
            CancellationToken cancelToken,
            Action<ActiveDirectoryUser> userFoundAction);
    }
}
