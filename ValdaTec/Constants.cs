using System;
using System.IO;
using ValdaTec.Models.Logging;

namespace ValdaTec
{
    /// <summary>
    /// Process-wide names, paths and fixed values. Each program's entry point sets
    /// <see cref="CurrentAppName"/>, <see cref="CurrentAppTitle"/>, <see cref="LocalStorage.CurrentRegistryRoot"/>
    /// and <see cref="LocalStorage.CurrentAppDataFolder"/> before anything else runs.
    /// </summary>
    public static partial class Constants
    {
        public const string ServerProductTitle = "Garsavia for Active Directory";
        public const string ClientProductTitle = "Garsavia for Active Directory Client";
        public const string CompanyFolderName = "Garsavia";

        public const string ObveRioAppName = "ObveRio";
        public const string EnzoicConsoleAppName = "EnzoicConsole";

        /// <summary>Short name of the running program (log file names, event log source).</summary>
        public static string CurrentAppName { get; set; } = ObveRioAppName;

        /// <summary>Product title of the running program; also names its folder under %ProgramData%\Garsavia.</summary>
        public static string CurrentAppTitle { get; set; } = ServerProductTitle;

        public static bool IsObveRio => string.Equals(CurrentAppName, ObveRioAppName, StringComparison.OrdinalIgnoreCase);

        public static bool IsEnzoicConsole => string.Equals(CurrentAppName, EnzoicConsoleAppName, StringComparison.OrdinalIgnoreCase);

        /// <summary>Default continuous-monitoring interval: once a day.</summary>
        public const int UserMonitoringInterval = 1440;

        /// <summary>Each user is checked once per continuous-monitoring cycle, i.e. once a day.</summary>
        public const int ConstantCmpCycleUserCheckIntervalMinutes = 1440;

        public const LogVerbosity DefaultLogVerbosity = LogVerbosity.Normal;

        /// <summary>Zero value of an AD interval (FILETIME 0 = 1601-01-01 UTC).</summary>
        public static readonly DateTime AdIntervalEpoch = DateTime.FromFileTimeUtc(0);

        public static class LocalStorage
        {
            private static string currentAppDataFolder;

            /// <summary>%ProgramData%\Garsavia\&lt;CurrentAppTitle&gt;</summary>
            public static string CommonDataFolder =>
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CompanyFolderName, CurrentAppTitle);

            public static string CurrentAppDataFolder
            {
                get => currentAppDataFolder ?? CommonDataFolder;
                set => currentAppDataFolder = value;
            }

            public static string LogsFolder => Path.Combine(CurrentAppDataFolder, "Logs");

            public static string LoggingConfigFile => Path.Combine(CurrentAppDataFolder, "LoggingConfig.json");

            public static string LicenseDataFile => Path.Combine(CurrentAppDataFolder, "License.dat");

            /// <summary>Folder of the running program's local data caches.</summary>
            public static string CacheFolder => Path.Combine(CurrentAppDataFolder, "Cache");

            /// <summary>The remote command being executed, kept so that it is resumed after a restart.</summary>
            public static string CurrentRemoteCommandFilename => Path.Combine(CurrentAppDataFolder, "RemoteCommands", "CurrentRemoteCommand.json");

            /// <summary>Registry key (under HKLM) of the running program's settings.</summary>
            public static string CurrentRegistryRoot { get; set; } = @"SOFTWARE\WOW6432Node\Garsavia\Garsavia for Active Directory\";
        }

        public static class AdAttribNames
        {
            public const string ObjectGuid = "objectGUID";
            public const string ObjectSid = "objectSid";
            public const string ObjectCategory = "objectCategory";
            public const string ObjectClass = "objectClass";
            public const string UserAccountControl = "userAccountControl";
            public const string SamAccountName = "sAMAccountName";

            /// <summary>Attributes read when a user object is loaded from AD.</summary>
            public static readonly string[] AdUserRequiredAttributes =
            {
                ObjectClass,
                ObjectGuid,
                ObjectSid,
                ObjectCategory,
                UserAccountControl,
                SamAccountName,
                "distinguishedName",
                "userPrincipalName",
                "givenName",
                "sn",
                "displayName",
                "memberOf",
                "primaryGroupID",
                "whenCreated",
                "lastLogonTimestamp",
                "msDS-UserPasswordExpiryTimeComputed",
                "mail",
                "proxyAddresses",
            };
        }

        public static class GarsaviaConstants
        {
            public static class DomainControllerRolePath
            {
            }
        }
    }
}
