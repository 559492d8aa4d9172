namespace ValdaTec.Models.EntitySearch.Enumeration
{
    /// <summary>
    /// User counts gathered by a domain user enumeration, reported as usage and kept on the current delegate.
    /// </summary>
    public class EnumeratedUserCounts
    {
        public int TotalDomainUserCount { get; set; }
        public int PolicyUserCount { get; set; }
        public int ProtectedUserCount { get; set; }
        public int MonitoredUserCount { get; set; }
        public int CpmProtectedUserCount { get; set; }
        public int LicensedUserCount { get; set; }
        public int UnlicensedUserCount { get; set; }
        public int UnprotectedUserCount { get; set; }
        public int UsersSharingPasswordsCount { get; set; }
        public int UsersWithNonExpiringPasswordCount { get; set; }
        public int UsersWithoutPasswordCount { get; set; }
        public int StaleUserAccountCount { get; set; }
    }
}
