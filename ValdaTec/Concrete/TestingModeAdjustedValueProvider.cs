/*
 * Supplies URLs, intervals and thresholds that switch between production and test values according
 * to flags and overrides in the machine persistent settings. Each getter reads the settings again
 * on every call, so a change to TestingMode applies from the next call. The explicit endpoint
 * overrides, TestingEndpoint and TestingConsoleEndpoint, are checked before any flag. The Garsavia
 * endpoint can also come from shared settings instead of a fixed value.
 */
namespace ValdaTec.Concrete
{
    using System;

    using ValdaTec.Abstract;
    using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings;
    using ValdaTec.Abstract.DataStorage.Local.Settings;
    using ValdaTec.Models;
    using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

    public class TestingModeAdjustedValueProvider : ITestingModeAdjustedValueProvider
    {
        private readonly IReadOnlySharedSettingsProvider settingsProvider;

        private readonly IMachinePersistentSettings machinePersistentSettings;

        public TestingModeAdjustedValueProvider(
            IReadOnlySharedSettingsProvider settingsProvider,
            IMachinePersistentSettings machinePersistentSettings)
        {
            this.settingsProvider = settingsProvider;
            this.machinePersistentSettings = machinePersistentSettings;
        }

        /// <inheritdoc />
        public string GetProductDownloadUrl()
        {
            // HasFlag is true whenever the TestProductUpdate bit is set, whatever other flags are
            // set with it.
            if (this.machinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.TestProductUpdate))
            {
                return "https://dev-cdn.vendor-dev.example/files/AdAgent.msi";
            }

            return "https://cdn.vendor.example/files/AdAgent.msi";
        }

        /// <inheritdoc />
        public string GetProductUpdateCheckUrl()
        {
            // This uses the same flag as the download URL, so the update check and the download
            // always point at the same side.
            if (this.machinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.TestProductUpdate))
            {
                return "https://dev-cdn.vendor-dev.example/files/active-directory/version.json";
            }

            return "https://cdn.vendor.example/files/active-directory/version.json";
        }

        /// <inheritdoc />
        public string GetEndpointUrlForGarsaviaApi(
            SelmeRioSharedSettings sharedSettings, 
            bool ignoreAlternateEndpoint)
        {
            // The order of checks matters: the dev flag beats ignoreAlternateEndpoint, which beats
            // the configured endpoint.
            if (this.machinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.UseDevEndpoint))
            {
                return "https://api.vendor-dev.example";
            }

            if (ignoreAlternateEndpoint)
            {
                return "https://api.vendor.example";
            }

            // A settings object passed in by the caller saves a load; with null, they are loaded
            // through the provider. If the loaded settings are also null, the method returns null.
            var settings = sharedSettings ?? this.settingsProvider.Load(null);
            return settings?.GarsaviaApiAccess.GarsaviaApiEndpoint;
        }

        /// <inheritdoc />
        public string GetEndpointUrlForAdApi()
        {
            // This per-machine override is checked before any flag, so it applies even when
            // UseDevEndpoint is off.
            var testMachineEndpoint = this.machinePersistentSettings.TestingEndpoint;
            if (!String.IsNullOrWhiteSpace(testMachineEndpoint))
            {
                return testMachineEndpoint + "/ad";
            }
            
            if (this.machinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.UseDevEndpoint))
            {
                // The AD API values carry no scheme, unlike the web console URLs below.
                return "dev-api.vendor-dev.example/ad";
            }

            return "app-api.vendor.example/ad";
        }

        /// <inheritdoc />
        public string GetFullUrlForWebConsole()
        {
            var testConsoleEndpoint = this.machinePersistentSettings.TestingConsoleEndpoint;
            if (!String.IsNullOrWhiteSpace(testConsoleEndpoint))
            {
                return $"https://{testConsoleEndpoint}/";
            }

            if (this.machinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.UseDevEndpoint))
            {
                return "https://console-dev.vendor-dev.example/";
            }

            return "https://console.vendor.example/";
        }

        /// <inheritdoc />
        public TimeSpan GetHealthCheckInterval()
        {
            // Short mode checks health every 2 minutes instead of every 15.
            if (this.machinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.ShortHealthChecks))
            {
                return TimeSpan.FromMinutes(2);
            }

            return TimeSpan.FromMinutes(15);
        }

        /// <inheritdoc />
        public int GetHealthCheckErrorThresholdMinErrors()
        {
            // The short-mode values are 2 errors and a 4-minute period, against 3 errors and 60
            // minutes normally.
            if (this.machinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.ShortHealthChecks))
            {
                return 2;
            }

            return 3;
        }

        /// <inheritdoc />
        public TimeSpan GetHealthCheckErrorThresholdMinPeriod()
        {
            if (this.machinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.ShortHealthChecks))
            {
                return TimeSpan.FromMinutes(4);
            }

            return TimeSpan.FromMinutes(60); 
        }

        /// <inheritdoc />
        public DateTime GetStaleAccountThresholdDate()
        {
            if (this.machinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.ShortStaleAccountThreshold))
            {
                // The short threshold is exactly 4 hours before the current local time, while the
                // default counts back from midnight today.
                return DateTime.Now.AddHours(-4);
            }

            // Default of 6 months
            return DateTime.Today.AddMonths(-6);
        }
    }
}
