/*
 * Per-machine settings: identity, service port, testing options, preferred domain controllers,
 * LDAP referral mode and timestamps, plus local settings replaced through an update function.
 */
using System;
using System.Collections.Generic;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.Local.Settings;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Abstract.DataStorage.Local.Settings
{
    public interface IMachinePersistentSettings
    {
        string MachineId { get; } // e.g. dc1.example.com

        uint ServicePort { get; }

        TestingModeFlags TestingMode { get; }
        string TestingEndpoint { get; }
        string TestingConsoleEndpoint { get; }
        IReadOnlyList<string> PreferredDomainControllers { get; }
        /// <summary>
        /// MemberDomain and the two timestamps below are the only settable properties.
        /// </summary>
        string MemberDomain { get; set; }

        DateTime LastFilterEventTimestamp { get; set; }

        DateTime LastMonitoredEntityEnumerationTimestamp { get; set; }

        SelmeRioLocalSettings LocalSettings { get; }

        LdapReferralHandlingMode LdapReferralMode { get; }
        void UpdateLocalSettings(Func<SelmeRioLocalSettings, SelmeRioLocalSettings> updateFunc);

        /// <summary>
        /// Looks up a bool by daemon class name.
        /// </summary>
        bool GetDaemonEnabledState(string daemonClassName);
    }
}
