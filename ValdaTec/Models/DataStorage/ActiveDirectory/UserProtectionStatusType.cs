namespace ValdaTec.Models.DataStorage.ActiveDirectory
{
    /// <summary>
    /// Licensing status of a monitored user, set by the daily license scan.
    /// </summary>
    public enum UserProtectionStatusType
    {
        /// <summary>Not yet determined by a license scan.</summary>
        Unknown = 0,

        /// <summary>Within the plan's license count: the user's passwords are protected.</summary>
        Protected = 1,

        /// <summary>Over the plan's license count: the user is not protected.</summary>
        Unprotected = 2
    }
}
