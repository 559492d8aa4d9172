using System.Threading;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.EntitySearch.Enumeration;

namespace ObveRio.Abstract
{
    public interface IUsageReporter
    {
        void ReportUsage(CancellationToken cancelToken);
        void ReportMonitoredUserCountsIfDelegate(SelmeRioSharedSettings settings, EnumeratedUserCounts userCounts, CancellationToken cancelToken);
    }
}
