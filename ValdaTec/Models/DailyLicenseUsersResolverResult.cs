/*
 * Collects daily user counts used for licensing and derives three more counts from them.
 * ExtractUserCounts copies them into an EnumeratedUserCounts snapshot.
 */
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Models.EntitySearch.Enumeration;

namespace ValdaTec.Models
{
    public class DailyLicenseUsersResolverResult
    {
        public int TotalDomainUserCount { get; set; }
        public int PolicyUserCount { get; set; }
        public int ProtectedUserCount { get; set; }
        public int MonitoredUserCount { get; set; }
        public int LicensedUserCount { get; set; }
        /// <summary>
        /// Derived on each read; for example, 100 policy users and 80 licensed users give 20.
        /// </summary>
        public int UnlicensedUserCount => PolicyUserCount - LicensedUserCount;
        /// <summary>
        /// For example, 500 domain users and 450 protected users give 50.
        /// </summary>
        public int UnprotectedUserCount => TotalDomainUserCount - ProtectedUserCount;
        public int ChangedToLicensedCount { get; set; }
        public int ChangedToUnlicensedCount { get; set; }
        /// <summary>
        /// Sums the count of each grouping, so groupings of 3 and 2 give 5, and an empty list gives
        /// 0.
        /// </summary>
        public int UsersSharingPasswordsCount => UsersSharingPasswordsGroupings.Sum(x => x.Value);
        public int UsersWithNonExpiringPasswordCount { get; set; }
        public int UsersWithoutPasswordCount { get; set; }
        public int StaleUserAccountCount { get; set; }

        /// <summary>
        /// The snapshot does not carry ChangedToLicensedCount or ChangedToUnlicensedCount, and the
        /// three derived counts are copied as they stand at the time of the call.
        /// </summary>
        public EnumeratedUserCounts ExtractUserCounts()
        {
            return new EnumeratedUserCounts
            {
                TotalDomainUserCount = TotalDomainUserCount,
                PolicyUserCount = PolicyUserCount,
                ProtectedUserCount = ProtectedUserCount,
                MonitoredUserCount = MonitoredUserCount,
                LicensedUserCount = LicensedUserCount,
                UnlicensedUserCount = UnlicensedUserCount,
                UnprotectedUserCount = UnprotectedUserCount,
                UsersSharingPasswordsCount = UsersSharingPasswordsCount,
                UsersWithNonExpiringPasswordCount = UsersWithNonExpiringPasswordCount,
                UsersWithoutPasswordCount = UsersWithoutPasswordCount,
                StaleUserAccountCount = StaleUserAccountCount
            };
        }
        /// <summary>
        /// Defaults to an empty list, so the sharing count is 0 until groupings are assigned.
        /// </summary>
        public IReadOnlyList<KeyValuePair<string, int>> UsersSharingPasswordsGroupings { get; set; } = 
            new List<KeyValuePair<string, int>>();
    }
}
