using System;
using System.Collections.Generic;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.EntitySearch;

namespace ValdaTec.Abstract.EntitySearch.Enumeration
{
    public interface IDomainUserDiscoveryProvider
    {
        int BatchSize { get; set; }
        int ThrottleMs { get; set; }

        ITask DiscoverAllDomainUsersAsync(SelmeRioSharedSettings settings, IManualResetEvent cancelEvent,
            HashSet<string> uniqueUserDns, HashSet<AdGroupSearchData> uniqueContainers,
            Action<ISearchResultCollection> setResultsAction, List<ITask> tasks,
            Action<IEnumerable<ActiveDirectoryUser>> batchLoadedAction);
    }
}
