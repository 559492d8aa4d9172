using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using ValdaTec.Abstract.DataStorage.Local.Blob;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.Local.Settings;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Concrete.DataStorage.Local.Settings
{
    /// <summary>
    /// Per-machine settings of the server programs, kept as values under the registry root the running program
    /// sets (<see cref="Constants.LocalStorage.CurrentRegistryRoot"/>, HKLM). The local settings are a JSON value.
    /// </summary>
    public class MachinePersistentSettings : IMachinePersistentSettings
    {
        private const string MachineIdValue = "MachineId";
        private const string ServicePortValue = "ServicePort";
        private const string TestingModeValue = "TestingMode";
        private const string TestingEndpointValue = "TestingEndpoint";
        private const string TestingConsoleEndpointValue = "TestingConsoleEndpoint";
        private const string PreferredDomainControllersValue = "PreferredDomainControllers";
        private const string MemberDomainValue = "MemberDomain";
        private const string LastFilterEventTimestampValue = "LastFilterEventTimestamp";
        private const string LastMonitoredEntityEnumerationTimestampValue = "LastMonitoredEntityEnumerationTimestamp";
        private const string LdapReferralModeValue = "LdapReferralMode";
        private const string LocalSettingsValue = "LocalSettings";
        private const string DaemonsSubKey = "Daemons";

        private readonly IRegistryOperations registryOperations;
        private readonly ILocalBlobStorage blobStorage;
        private readonly object syncObject = new object();

        public MachinePersistentSettings(IRegistryOperations registryOperations, ILocalBlobStorage blobStorage)
        {
            this.registryOperations = registryOperations;
            this.blobStorage = blobStorage;
        }

        private static string Root => Constants.LocalStorage.CurrentRegistryRoot;

        /// <summary>
        /// This machine's identifier, its fully qualified DNS name (e.g. dc1.example.com); assigned and stored on first use.
        /// </summary>
        public string MachineId
        {
            get
            {
                lock (syncObject)
                {
                    var machineId = registryOperations.ReadStringFromHKLM(Root, MachineIdValue, null);
                    if (string.IsNullOrWhiteSpace(machineId))
                    {
                        machineId = GetFullyQualifiedMachineName();
                        registryOperations.EnsureKeyCreated(Root);
                        registryOperations.WriteStringToHKLM(Root, MachineIdValue, machineId);
                    }

                    return machineId;
                }
            }
        }

        public uint ServicePort => registryOperations.ReadDWordFromHKLM(Root, ServicePortValue, 0);

        public TestingModeFlags TestingMode => (TestingModeFlags) registryOperations.ReadDWordFromHKLM(Root, TestingModeValue, 0);

        public string TestingEndpoint => NullIfEmpty(registryOperations.ReadStringFromHKLM(Root, TestingEndpointValue, null));

        public string TestingConsoleEndpoint => NullIfEmpty(registryOperations.ReadStringFromHKLM(Root, TestingConsoleEndpointValue, null));

        public IReadOnlyList<string> PreferredDomainControllers =>
            (registryOperations.ReadMultiStringFromHKLM(Root, PreferredDomainControllersValue) ?? new string[0])
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .ToList();

        public string MemberDomain
        {
            get => NullIfEmpty(registryOperations.ReadStringFromHKLM(Root, MemberDomainValue, null));
            set => WriteString(MemberDomainValue, value ?? string.Empty);
        }

        public DateTime LastFilterEventTimestamp
        {
            get => registryOperations.ReadDateTimeFromHKLM(Root, LastFilterEventTimestampValue, DateTime.MinValue);
            set => WriteDateTime(LastFilterEventTimestampValue, value);
        }

        public DateTime LastMonitoredEntityEnumerationTimestamp
        {
            get => registryOperations.ReadDateTimeFromHKLM(Root, LastMonitoredEntityEnumerationTimestampValue, DateTime.MinValue);
            set => WriteDateTime(LastMonitoredEntityEnumerationTimestampValue, value);
        }

        public SelmeRioLocalSettings LocalSettings
        {
            get
            {
                lock (syncObject)
                {
                    return blobStorage.LoadHklm<SelmeRioLocalSettings>(LocalSettingsValue) ?? new SelmeRioLocalSettings();
                }
            }
        }

        public LdapReferralHandlingMode LdapReferralMode =>
            (LdapReferralHandlingMode) registryOperations.ReadDWordFromHKLM(Root, LdapReferralModeValue, (uint) LdapReferralHandlingMode.Disabled);

        public void UpdateLocalSettings(Func<SelmeRioLocalSettings, SelmeRioLocalSettings> updateFunc)
        {
            lock (syncObject)
            {
                var current = blobStorage.LoadHklm<SelmeRioLocalSettings>(LocalSettingsValue) ?? new SelmeRioLocalSettings();
                var updated = updateFunc(current) ?? current;
                blobStorage.SaveHklm(LocalSettingsValue, updated);
            }
        }

        /// <summary>
        /// Daemons run unless fine-grained daemon control is on (testing mode) and the daemon's DWORD under the
        /// "Daemons" subkey is 0.
        /// </summary>
        public bool GetDaemonEnabledState(string daemonClassName)
        {
            if (!TestingMode.HasFlag(TestingModeFlags.EnableFineGrainedDaemonControl)) return true;

            return registryOperations.ReadDWordFromHKLM(Root.TrimEnd('\\') + "\\" + DaemonsSubKey, daemonClassName, 1) != 0;
        }

        private void WriteString(string valueName, string value)
        {
            lock (syncObject)
            {
                registryOperations.EnsureKeyCreated(Root);
                registryOperations.WriteStringToHKLM(Root, valueName, value);
            }
        }

        private void WriteDateTime(string valueName, DateTime value)
        {
            lock (syncObject)
            {
                registryOperations.EnsureKeyCreated(Root);
                registryOperations.WriteDateTimeToHKLM(Root, valueName, value);
            }
        }

        private static string NullIfEmpty(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static string GetFullyQualifiedMachineName()
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            var hostName = string.IsNullOrWhiteSpace(properties.HostName) ? Environment.MachineName : properties.HostName;
            // Unix reports a machine without a NIS/DNS domain as "(none)"
            var domainName = properties.DomainName == "(none)" ? null : properties.DomainName;

            if (!string.IsNullOrWhiteSpace(domainName) && !hostName.EndsWith("." + domainName, StringComparison.OrdinalIgnoreCase))
                hostName = hostName + "." + domainName;

            return hostName.ToLowerInvariant();
        }
    }
}
