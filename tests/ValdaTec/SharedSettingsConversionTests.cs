using System;
using System.Linq;
using ValdaTec;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Concrete;
using ValdaTec.Concrete.ActiveDirectory;
using ValdaTec.Concrete.DataStorage.ActiveDirectory.Settings.Conversion.ModelConverters.SharedSettings;
using ValdaTec.Concrete.DataStorage.Local.Blob;
using ValdaTec.Concrete.DataStorage.Local.Settings;
using ValdaTec.Concrete.Wrappers.DotNetFramework;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.EntitySearch;
using Xunit;

namespace Garsavia.Tests.ValdaTec
{
    /// <summary>
    /// Shared settings V1 -> V5 and back through the product's converters; AD lookups go to an in-memory directory.
    /// </summary>
    [Collection("Registry")]
    public class SharedSettingsConversionTests
    {
        private const string AliceDn = "CN=Alice,OU=Staff,DC=garsavia,DC=test";
        private const string AdminsDn = "CN=Admins,OU=Groups,DC=garsavia,DC=test";
        private const string StaffDn = "OU=Staff,DC=garsavia,DC=test";
        private static readonly Guid DomainUsersGuid = Guid.NewGuid();

        private readonly MachinePersistentSettings machineSettings;
        private readonly InMemoryDirectory directory = new InMemoryDirectory()
            .Add(AliceDn, Guid.NewGuid(), "Alice", "alice", "alice@garsavia.test")
            .Add(AdminsDn, Guid.NewGuid(), "Admins", "admins")
            .Add(StaffDn, Guid.NewGuid(), "Staff")
            .Add("CN=Domain Users,CN=Users,DC=garsavia,DC=test", DomainUsersGuid, "Domain Users", "Domain Users");

        public SharedSettingsConversionTests()
        {
            RegistryCollection.ResetTestRoot();
            var registry = new RegistryOperations(new SecurityProblemNotifier());
            machineSettings = new MachinePersistentSettings(registry, new LocalBlobStorage(registry, new FileOperations(), null));
        }

        [Fact]
        public void UserValuesSurviveUpgradeToV5AndDowngradeToV1()
        {
            var v1 = new SelmeRioSharedSettingsV1
            {
                apiKey = "api-key-1", initialSetupComplete = true, enforceOnPasswordReset = false, exposedPasswordsOnly = true, timeout = 4500,
                enforceForAllUsers = false,
                users = new[] { Path(AliceDn, "Alice", "alice", "alice@garsavia.test"), Path("CN=Gone,OU=Staff,DC=garsavia,DC=test", "Gone", "gone", null) },
                groups = new[] { Path(AdminsDn, "Admins", "admins", null) },
                containersOUs = new[] { Path(StaffDn, "Staff", null, null) },
                monitoringEnabled = true, primeServerMachineId = "dc1.garsavia.test", remediationAction = RemediationActionType.DisableAccount,
                remediationNotifyEmailAddresses = "a@garsavia.test;b@garsavia.test",
                proxyServerHost = "proxy.garsavia.test", proxyServerPort = 3128, proxyServerUsername = "proxyuser", proxyServerPassword = "proxypass"
            };

            var v5 = Upgrade(v1, v2 =>
            {
                v2.NistComplianceSelected = true;
                v2.General.FuzzyPasswordMatching = false;
                v2.General.FuzzyRootPasswordDetection = true;
                v2.General.BlockUserName = true;
                v2.PasswordSimilarityBlocking.Enabled = true;
                v2.PasswordSimilarityBlocking.MinimumRequiredDistance = 3;
                v2.CustomPasswordDictionary.Enabled = true;
                v2.CustomPasswordDictionary.DictionaryEntries = new[] { "garsavia" };
            });

            Assert.Equal("api-key-1", v5.ApiKey);
            Assert.Equal(4500, v5.General.NetworkTimeout);
            Assert.Equal("dc1.garsavia.test", v5.General.DelegateServerMachineId);
            Assert.Equal(new[] { "a@garsavia.test", "b@garsavia.test" }, v5.Administration.AdministrativeNotificationEmailAddresses);
            var policy = v5.DefaultMonitoringPolicy;
            Assert.True(policy.PasswordMonitoring.MonitoringEnabled);
            Assert.Equal(RemediationActionType.DisableAccount, policy.PasswordMonitoring.RemediationAction);
            Assert.False(policy.PasswordPolicy.EnforceOnPasswordReset);
            Assert.True(policy.PasswordPolicy.ExposedPasswordsOnly);
            Assert.Equal(new[] { false, true, true, true }, new[] { policy.PasswordPolicy.FuzzyPasswordMatching, policy.PasswordPolicy.RootPasswordDetection,
                policy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserName, policy.PasswordPolicy.PasswordSimilarityBlockingPolicy.Enabled });
            Assert.Equal(3, policy.PasswordPolicy.PasswordSimilarityBlockingPolicy.MinimumRequiredDistance);
            Assert.Equal(new[] { "garsavia" }, v5.CustomPasswordDictionary.DictionaryEntries);
            Assert.True(v5.General.NistComplianceSelected);
            // the user deleted from AD is dropped; the others are kept by native GUID
            Assert.Equal(new[] { NativeGuid(AliceDn) }, policy.MonitoredUsers.Users.Select(x => x.NativeGuid));
            Assert.Equal(new[] { NativeGuid(AdminsDn) }, policy.MonitoredUsers.Groups.Select(x => x.NativeGuid));
            Assert.Equal(new[] { NativeGuid(StaffDn) }, policy.MonitoredUsers.ContainersOUs.Select(x => x.NativeGuid));
            Assert.Equal("proxy.garsavia.test", machineSettings.LocalSettings.ProxySettings.ServerHost);

            var back = Downgrade(v5, out var backV2);

            Assert.Equal(new[] { true, false, true, true, true, true }, new[] { backV2.NistComplianceSelected, backV2.General.FuzzyPasswordMatching,
                backV2.General.FuzzyRootPasswordDetection, backV2.General.BlockUserName, backV2.PasswordSimilarityBlocking.Enabled, backV2.CustomPasswordDictionary.Enabled });
            Assert.Equal(3, backV2.PasswordSimilarityBlocking.MinimumRequiredDistance);
            Assert.Equal(new[] { "garsavia" }, backV2.CustomPasswordDictionary.DictionaryEntries);

            Assert.Equal(v1.apiKey, back.apiKey);
            Assert.True(back.initialSetupComplete);
            Assert.False(back.enforceOnPasswordReset);
            Assert.True(back.exposedPasswordsOnly);
            Assert.Equal(4500, back.timeout);
            Assert.False(back.enforceForAllUsers);
            Assert.Equal(new[] { AliceDn + "|alice|alice@garsavia.test" }, back.users.Select(x => x.Path + "|" + x.AccountName + "|" + x.UserPrincipalName));
            Assert.Equal(new[] { AdminsDn }, back.groups.Select(x => x.Path));
            Assert.Equal(new[] { StaffDn }, back.containersOUs.Select(x => x.Path));
            Assert.True(back.monitoringEnabled);
            Assert.Equal("dc1.garsavia.test", back.primeServerMachineId);
            Assert.Equal(RemediationActionType.DisableAccount, back.remediationAction);
            Assert.Equal(v1.remediationNotifyEmailAddresses, back.remediationNotifyEmailAddresses);
            Assert.Equal(new object[] { "proxy.garsavia.test", 3128, "proxyuser", "proxypass" },
                new object[] { back.proxyServerHost, back.proxyServerPort, back.proxyServerUsername, back.proxyServerPassword });
        }

        [Fact]
        public void EnforceForAllUsersBecomesTheDomainUsersGroupAndBack()
        {
            var v5 = Upgrade(new SelmeRioSharedSettingsV1 { enforceForAllUsers = true, users = new[] { Path(AliceDn, "Alice", "alice", null) } });

            Assert.Equal(new[] { DomainUsersGuid.ToByteArray().ToHexString().ToLowerInvariant() }, v5.DefaultMonitoringPolicy.MonitoredUsers.Groups.Select(x => x.NativeGuid.ToLowerInvariant()));
            Assert.Empty(v5.DefaultMonitoringPolicy.MonitoredUsers.Users);
            Assert.True(Downgrade(v5, out _).enforceForAllUsers);
        }

        private SelmeRioSharedSettings Upgrade(SelmeRioSharedSettingsV1 v1, Action<SelmeRioSharedSettingsV2> setAtV2 = null)
        {
            var v2 = new SelmeRioSharedSettingsV2();
            new SharedSettingsModelConverterV1ToV2(machineSettings).Convert(v1, v2);
            setAtV2?.Invoke(v2);
            var v3 = new SelmeRioSharedSettingsV3();
            new SharedSettingsModelConverterV2ToV3().Convert(v2, v3);
            var v4 = new SelmeRioSharedSettingsV4();
            new SharedSettingsModelConverterV3ToV4().Convert(v3, v4);
            var v5 = new SelmeRioSharedSettings();
            var logger = new LoggerService();
            var entityFinder = new Fake<IEntityFinder>().On("LookupGroup", (m, a) =>
                (string)a[0] == "Domain Users" ? new EntityLookUpResult { NativeGuid = NativeGuid("CN=Domain Users,CN=Users,DC=garsavia,DC=test"), Name = "Domain Users" } : null).Object;
            new SharedSettingsModelConverterV4ToV5(logger, entityFinder, directory.AsProvider(), () => new AdAccessIssueLoggingReporter(logger)).Convert(v4, v5);
            return v5;
        }

        private SelmeRioSharedSettingsV1 Downgrade(SelmeRioSharedSettings v5, out SelmeRioSharedSettingsV2 v2)
        {
            var v4 = new SelmeRioSharedSettingsV4();
            new SharedSettingsModelConverterV5ToV4(new LoggerService(), directory.AsProvider()).Convert(v5, v4);
            var v3 = new SelmeRioSharedSettingsV3();
            new SharedSettingsModelConverterV4ToV3().Convert(v4, v3);
            v2 = new SelmeRioSharedSettingsV2();
            new SharedSettingsModelConverterV3ToV2().Convert(v3, v2);
            var v1 = new SelmeRioSharedSettingsV1();
            new SharedSettingsModelConverterV2ToV1(machineSettings).Convert(v2, v1);
            return v1;
        }

        private string NativeGuid(string dn) => directory.Get(dn).Attributes["objectGUID"].Value.AsNativeGuid();

        private static ActiveDirectoryPathV1 Path(string dn, string displayName, string account, string upn) =>
            new ActiveDirectoryPathV1 { Path = dn, DisplayName = displayName, AccountName = account, UserPrincipalName = upn };
    }
}
