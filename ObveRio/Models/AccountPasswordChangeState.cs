namespace ObveRio.Models
{
    /// <summary>
    /// Where an account's password change stands between the filter's check and the change notification.
    /// </summary>
    public enum AccountPasswordChangeState
    {
        /// <summary>No change is under way (none was started, or the new password was rejected).</summary>
        NoChange = 0,

        /// <summary>The filter accepted the new password; the change notification has not arrived yet.</summary>
        Pending = 1,

        /// <summary>The change notification arrived and the change was recorded.</summary>
        Resolved = 2
    }
}
