using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace SolraLio.Abstract
{
    /// <summary>
    /// Times the identification of the effective monitoring policy of one user.
    /// </summary>
    public interface IUserPolicyIdentifierTester
    {
        void RunTest(SelmeRioSharedSettings settings, string domain, string username, bool noThrottle, bool wantStats, int iterations, int threads);
    }
}
