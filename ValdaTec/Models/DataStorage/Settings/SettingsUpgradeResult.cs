using System;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace ValdaTec.Models.DataStorage.Settings
{
    /// <summary>
    /// Outcome of migrating older shared settings to the current schema.
    /// </summary>
    public class SettingsUpgradeResult
    {
        public SettingsUpgradeResult(int oldVersion, SelmeRioSharedSettings settings, Exception error)
        {
            OldVersion = oldVersion;
            Settings = settings;
            Error = error;
        }

        /// <summary>
        /// Schema version the settings were migrated from; -1 when nothing was migrated.
        /// </summary>
        public int OldVersion { get; }

        /// <summary>
        /// The migrated settings, or null when nothing was migrated.
        /// </summary>
        public SelmeRioSharedSettings Settings { get; }

        /// <summary>
        /// The failure, when the migration failed.
        /// </summary>
        public Exception Error { get; }

        public bool Succeeded => Error == null;

        public bool Migrated => Succeeded && Settings != null;
    }
}
