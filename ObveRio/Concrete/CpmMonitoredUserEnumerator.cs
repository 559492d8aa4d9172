/*
 * Exposes the inherited monitored-user enumeration under the ICpmMonitoredUserEnumerator interface
 * and adds no members or behaviour of its own.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch.Enumeration;
using ValdaTec.Concrete.EntitySearch.Enumeration;
using System;

namespace ObveRio.Concrete
{
    public class CpmMonitoredUserEnumerator : MonitoredUserEnumerator, Abstract.ICpmMonitoredUserEnumerator
    {
        /// <summary>
        /// Passes all four dependencies to the base constructor unchanged, so this class keeps no
        /// state of its own.
        /// </summary>
        public CpmMonitoredUserEnumerator(IAdDataAccessProvider adDataAccessProvider, IActiveDirectoryUserLoader userLoader, ILoggerService loggerService, Func<IStopwatch> stopwatchFactory)
            : base(adDataAccessProvider, userLoader, loggerService, stopwatchFactory)
        {
        }
    }
}
