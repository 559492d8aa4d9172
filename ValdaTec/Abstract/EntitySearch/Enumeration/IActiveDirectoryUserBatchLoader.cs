using System;
using System.Collections.Generic;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.EntitySearch;

namespace ValdaTec.Abstract.EntitySearch.Enumeration
{
    public interface IActiveDirectoryUserBatchLoader
    {
        int ThrottleMs { get; set; }

        ITask LoadUserBatchAsync(SelmeRioSharedSettings settings, IManualResetEvent cancelEvent,
            HashSet<string> uniqueUserDns, HashSet<AdGroupSearchData> uniqueContainers,
            List<AdUserSearchData> taskSearchData, Action<IEnumerable<ActiveDirectoryUser>> batchLoadedAction);
    }
}
