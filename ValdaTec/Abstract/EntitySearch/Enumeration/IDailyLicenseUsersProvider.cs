using System.Threading;
using ValdaTec.Models;

namespace ValdaTec.Abstract.EntitySearch.Enumeration
{
    /// <summary>
    /// Once a day, on the current delegate, works out which policy users hold one of the subscription's licenses and
    /// records each monitored user's protection status accordingly.
    /// </summary>
    public interface IDailyLicenseUsersProvider
    {
        /// <summary>
        /// Runs the daily license scan when it is due (or at once with <paramref name="force"/>) and returns its
        /// counts; returns null when the scan did not run (not the delegate, not due, no known subscription plan,
        /// nothing enumerated or cancelled).
        /// </summary>
        DailyLicenseUsersResolverResult ResolveLicensedUsers(CancellationToken cancelToken, bool force = false);
    }
}
