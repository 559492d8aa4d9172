/*
 * Users are handed to a callback rather than returned, while events report status and mapped
 * objects.
 */
using System;
using System.Threading;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.EntitySearch;
using ValdaTec.Models.EntitySearch.Enumeration;

namespace ValdaTec.Abstract.EntitySearch.Enumeration
{
    public interface IPolicyUserEnumerator
    {
        event EventHandler<StatusUpdateEventArgs> StatusUpdate;
        event EventHandler<ObjectMappedEventArgs> ObjectMapped;

        bool NoThrottle { get; set; }

        /// <summary>
        /// The optional count callback receives an int, and cancellation comes through a
        /// CancellationToken.
        /// </summary>
        void DiscoverAllEligibleDomainUsers(SelmeRioSharedSettings settings,
            IAdAccessIssueStatusReporter ldapObjectSkipper,
            CancellationToken cancelToken,
            Action<ActiveDirectoryUser> userFoundAction,
            Action<int> reportPolicyUserCountAction = null);
    }
}
