using System;
using ValdaTec.Models.EntitySearch;

namespace ValdaTec
{
    public static partial class Constants
    {
        public static class ReportDataFilterPredicates
        {
            public static readonly Func<ActiveDirectoryUser, bool> UserHasNonExpiringPassword =
                user => user != null && user.PasswordNeverExpires;

            /// <summary>A user whose last continuous-monitoring check found neither a password nor an NTLM hash.</summary>
            public static readonly Func<ActiveDirectoryUser, bool> UserDoesNotHavePassword =
                user => user?.MonitoringData != null
                        && user.MonitoringData.LastCmpCheck.HasValue
                        && !user.MonitoringData.HasPassword
                        && !user.MonitoringData.HasNtlmHash;

            /// <summary>No logon (or, never logged on, created) since the threshold.</summary>
            public static readonly Func<ActiveDirectoryUser, DateTime, bool> AccountIsStale =
                (user, threshold) =>
                {
                    if (user == null) return false;
                    DateTime? lastActivity = user.LastLogon;
                    if (!lastActivity.HasValue || lastActivity.IsZeroAdInterval()) lastActivity = user.WhenCreated;
                    return lastActivity.Value.ToUniversalTime() < threshold.ToUniversalTime();
                };
        }
    }
}
