/*
 * Usage report envelope, generic over the detail type it sends. Id mirrors ClientId for the
 * deferrable request contract and is kept out of JSON. IsEmpty delegates to Details, and each
 * detail type defines emptiness its own way.
 */
using Newtonsoft.Json;

namespace ValdaTec.Models.GarsaviaApi
{
    public class LogUsageData<T> : IDeferrableApiRequest where T: LogUsageDetail
    {
        public UsageTypeKind UsageType { get; set; }
        public string ClientId { get; set; }
        [JsonIgnore]
        public string Id { get { return ClientId; } }
        public T Details { get; set; }
        /// <summary>
        /// Requires Details to be set; a null Details throws here.
        /// </summary>
        public bool IsEmpty() => Details.IsEmpty();
    }

    public abstract class LogUsageDetail
    {
        public string Domain { get; set; }
        public abstract bool IsEmpty();
    }

    public class LogUsagePasswordChecksDetail : LogUsageDetail
    {
        public int Checks { get; set; }

        public int TotalMatches { get; set; }
        public int FuzzyMatches { get; set; }

        public int LocalDictionaryMatches { get; set; }
        public int SimilarityMatches { get; set; }
        public int RootPasswordMatches { get; set; }

        public int EmailMatches { get; set; }
        public int UsernameMatches { get; set; }
        public int DisplayNameMatches { get; set; }
        public int CredentialMatches { get; set; }

        public int RepeatingCharactersMatches { get; set; }
        public int MinimumLengthMatches { get; set; }
        public int MaximumLengthMatches { get; set; }
        public int AtLeastOneLowercaseCharacterMatches { get; set; }
        public int AtLeastOneUppercaseCharacterMatches { get; set; }
        public int AtLeastOneSymbolMatches { get; set; }
        public int AtLeastOneNumberMatches { get; set; }

        public override bool IsEmpty()
        {
            // Emptiness depends on Checks alone. Match counters are ignored, so zero checks with
            // nonzero matches still counts as empty.
            return Checks == 0;
        }
    }

    public class LogUserCountDetailDetail : LogUsageDetail
    {
        public int TotalDomainUserCount { get; set; }
        public int PolicyUserCount { get; set; }
        public int MonitoredUserCount { get; set; }
        public int LicensedUserCount { get; set; }
        /// <summary>
        /// Protected users are the licensed users, with no separate stored value.
        /// </summary>
        public int ProtectedUserCount { get { return LicensedUserCount; } }
        /// <summary>
        /// Derived: total 500 with 120 licensed gives 380 unprotected.
        /// </summary>
        public int UnprotectedUserCount { get { return TotalDomainUserCount - LicensedUserCount; } }
        /// <summary>
        /// Derived: policy 200 with 120 licensed gives 80 unlicensed. It goes negative if licensed
        /// exceeds the policy count.
        /// </summary>
        public int UnlicensedUserCount { get { return PolicyUserCount - LicensedUserCount; } }
        public int UsersSharingPasswordCount { get; set; }
        public int UsersWithNonExpiringPasswordCount { get; set; }
        public int UsersWithoutPasswordCount { get; set; }
        public int StaleUserAccountCount { get; set; }

        public override bool IsEmpty()
        {
            // Empty only when every stored counter is zero, which also makes both derived
            // differences zero.
            return TotalDomainUserCount == 0 &&
                PolicyUserCount == 0 &&
                MonitoredUserCount == 0 &&
                LicensedUserCount == 0 &&
                UnprotectedUserCount == 0 &&
                UnlicensedUserCount == 0 &&

                UsersSharingPasswordCount == 0 &&
                UsersWithNonExpiringPasswordCount == 0 &&
                UsersWithoutPasswordCount == 0 &&
                StaleUserAccountCount == 0;
        }
    }

    public class LogUsageUserCountDetail : LogUsageDetail
    {
        public int UserCount { get; set; }
        public int LicensedUserCount { get; set; }

        public override bool IsEmpty()
        {
            // Empty only when both counts are zero.
            return UserCount == 0 && LicensedUserCount == 0;
        }
    }
}
