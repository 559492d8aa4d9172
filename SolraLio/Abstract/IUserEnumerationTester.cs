using ValdaTec.Abstract.EntitySearch.Enumeration;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace SolraLio.Abstract
{
    /// <summary>
    /// Times the enumeration of every monitored user of the domain.
    /// </summary>
    public interface IUserEnumerationTester
    {
        void RunTest(SelmeRioSharedSettings settings, IMonitoredUserEnumerator enumerator, bool noThrottle, bool wantStats, int iterations);
    }
}
