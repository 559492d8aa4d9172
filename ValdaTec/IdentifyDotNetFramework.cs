using System;
using Microsoft.Win32;

namespace ValdaTec
{
    /// <summary>
    /// Names the installed .NET Framework 4.x version from the "Release" value Microsoft documents under
    /// HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full.
    /// </summary>
    public static class IdentifyDotNetFramework
    {
        private const string SetupKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

        public static string Execute()
        {
            int release = 0;
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(SetupKey))
                {
                    var value = key?.GetValue("Release");
                    if (value is int intValue) release = intValue;
                }
            }
            catch (Exception)
            {
                // not readable: the runtime version is reported below
            }

            if (release == 0)
                return "CLR " + Environment.Version;

            return VersionFromRelease(release) + " (release " + release + ")";
        }

        public static string VersionFromRelease(int release)
        {
            if (release >= 533320) return "4.8.1";
            if (release >= 528040) return "4.8";
            if (release >= 461808) return "4.7.2";
            if (release >= 461308) return "4.7.1";
            if (release >= 460798) return "4.7";
            if (release >= 394802) return "4.6.2";
            if (release >= 394254) return "4.6.1";
            if (release >= 393295) return "4.6";
            if (release >= 379893) return "4.5.2";
            if (release >= 378675) return "4.5.1";
            if (release >= 378389) return "4.5";
            return "4.x (unknown release)";
        }
    }
}
