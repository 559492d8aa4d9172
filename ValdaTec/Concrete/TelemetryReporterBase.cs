using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;

namespace ValdaTec.Concrete
{
    /// <summary>
    /// Gathers the machine facts every telemetry report carries (product, OS, .NET Framework, locale, memory,
    /// hotfixes); the system facts come from systeminfo's "Name: Value" list.
    /// </summary>
    public abstract class TelemetryReporterBase
    {
        private const string NetFrameworkSetupKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

        protected readonly ILoggerService logger;
        protected readonly IReadOnlySharedSettingsProvider settingsProvider;
        protected readonly IDns dns;
        protected readonly IWmiQueryProvider wmiQueryProvider;
        protected readonly Func<IExternalProcessRunner> processRunnerFactory;
        protected readonly IRegistryOperations registryOperations;

        protected TelemetryReporterBase(ILoggerService logger, IReadOnlySharedSettingsProvider settingsProvider, IDns dns,
            IWmiQueryProvider wmiQueryProvider, Func<IExternalProcessRunner> processRunnerFactory, IRegistryOperations registryOperations)
        {
            this.logger = logger;
            this.settingsProvider = settingsProvider;
            this.dns = dns;
            this.wmiQueryProvider = wmiQueryProvider;
            this.processRunnerFactory = processRunnerFactory;
            this.registryOperations = registryOperations;
        }

        protected T CreateTelemetryData<T>(IReadOnlyDictionary<string, string> sysInfo) where T : TelemetryData, new()
        {
            var entryAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var osBitness = Environment.Is64BitOperatingSystem ? "64 bit" : "32 bit";

            return new T
            {
                Domain = GetDomainName(),
                ProductVersion = Utilities.GetAssemblyFileVersion(entryAssembly),
                WindowsVersion = $"{Utilities.GetOsVersionString()} Platform: {Environment.OSVersion.Platform}, {osBitness}",
                NetFrameworkVersion = GetNetFrameworkVersion(),
                InstallDate = Utilities.GetApplicationInstallDate(),
                SystemLocale = GetSysInfoValue(sysInfo, "System Locale") ?? CultureInfo.InstalledUICulture.Name,
                InputLocale = GetSysInfoValue(sysInfo, "Input Locale") ?? CultureInfo.CurrentCulture.Name,
                Processors = GetSysInfoValue(sysInfo, "Processor(s)") ?? Environment.ProcessorCount + " Processor(s)",
                TotalPhysicalMemory = GetSysInfoValue(sysInfo, "Total Physical Memory") ?? GetWmiTotalPhysicalMemory(),
                AvailablePhysicalMemory = GetSysInfoValue(sysInfo, "Available Physical Memory"),
                VirtualMemory = GetSysInfoValue(sysInfo, "Virtual Memory: Max Size"),
                HotFixesInstalled = GetSysInfoValue(sysInfo, "Hotfix(s)")
            };
        }

        /// <summary>
        /// The value systeminfo printed for <paramref name="name"/>, or null when it printed none.
        /// </summary>
        protected static string GetSysInfoValue(IReadOnlyDictionary<string, string> sysInfo, string name)
        {
            if (sysInfo != null && sysInfo.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
                return value;
            return null;
        }

        private string GetDomainName()
        {
            try
            {
                var domain = wmiQueryProvider.GetJoinedDomainName();
                if (!string.IsNullOrWhiteSpace(domain))
                    return domain;
            }
            catch (Exception ex)
            {
                logger.Debug(LogEventCategory.Telemetry, LogEventFunctionalArea.Tasks, "Unable to query the joined domain: " + ex.Message);
            }

            return Environment.UserDomainName;
        }

        private string GetWmiTotalPhysicalMemory()
        {
            try
            {
                var bytes = wmiQueryProvider.TotalPhysicalMemory();
                return bytes == 0 ? null : (bytes / (1024 * 1024)).ToString("N0", CultureInfo.InvariantCulture) + " MB";
            }
            catch (Exception ex)
            {
                logger.Debug(LogEventCategory.Telemetry, LogEventFunctionalArea.Tasks, "Unable to query the physical memory: " + ex.Message);
                return null;
            }
        }

        private string GetNetFrameworkVersion()
        {
            try
            {
                var release = registryOperations.ReadDWordFromHKLM(NetFrameworkSetupKey, "Release", 0);
                if (release != 0)
                    return IdentifyDotNetFramework.VersionFromRelease((int)release) + " (release " + release + ")";
            }
            catch (Exception ex)
            {
                logger.Debug(LogEventCategory.Telemetry, LogEventFunctionalArea.Tasks, "Unable to read the .NET Framework release: " + ex.Message);
            }

            return "CLR " + Environment.Version;
        }
    }
}
