using System;
using System.Collections.Generic;
using CalteRex.Abstract;
using Garsavia.Tests.ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.PolicyEnforcement;
using Xunit;
using ZenveLin;
using ZenveLin.Abstract;
using ZenveLin.Concrete;
using ZenveLin.Models;

namespace Garsavia.Tests.ZenveLin
{
    /// <summary>
    /// The rules behind the filter's decision and the credential's texts: which tiles are hidden, how the domain settings
    /// become client settings, which statuses get a rejection reason, and how the policy text is put together.
    /// </summary>
    public class ZenveLinRuleTests
    {
        private static readonly Guid SystemProvider = ComConstants.SystemPasswordCredentialProviderClsid;
        private static readonly Guid GarsaviaProvider = new Guid(ComConstants.GarsaviaCredentialProviderClsid);

        internal static object Scenario(string name)
        {
            return Enum.Parse(typeof(ComConstants).Assembly.GetType("ZenveLin.Interop._CREDENTIAL_PROVIDER_USAGE_SCENARIO", true), name);
        }

        private static bool[] Filter(string scenario, bool disableSystem, bool disableGarsavia, out bool modified)
        {
            var settings = new GarsaviaClientSettings { DisableSystemPasswordCredentialProvider = disableSystem, DisableGarsaviaCredentialProvider = disableGarsavia };
            var filter = new GarsaviaCredentialProviderFilter(new Fake<IClientSettingsProvider>().On("GetGarsaviaClientSettings", (m, a) => settings).Object,
                                                              new Fake<ILoggerService>().Object);
            var allowed = new[] { true, true };
            modified = (bool)typeof(GarsaviaCredentialProviderFilter).GetMethod("Filter")
                .Invoke(filter, new[] { Scenario(scenario), 0u, 2u, new[] { SystemProvider, GarsaviaProvider }, allowed });
            return allowed;
        }

        [Theory]
        [InlineData("CPUS_LOGON", true, false, false, true)]           // Garsavia's tile replaces Windows' one
        [InlineData("CPUS_UNLOCK_WORKSTATION", false, false, true, true)] // nothing disabled: both stay
        [InlineData("CPUS_CHANGE_PASSWORD", true, true, true, false)]  // Garsavia disabled: Windows' tile is never hidden too
        [InlineData("CPUS_CREDUI", true, false, true, true)]           // other scenarios are left alone
        public void Filter_DecidesPerScenarioAndSettings(string scenario, bool disableSystem, bool disableGarsavia, bool systemAllowed, bool garsaviaAllowed)
        {
            bool[] allowed = Filter(scenario, disableSystem, disableGarsavia, out bool modified);

            Assert.Equal(new[] { systemAllowed, garsaviaAllowed }, allowed);
            Assert.Equal(!systemAllowed || !garsaviaAllowed, modified);
        }

        [Fact]
        public void ClientSettings_ComeFromTheDefaultPolicy_AndFailWithoutSharedSettings()
        {
            var shared = new SelmeRioSharedSettings();
            shared.Client.DisableSystemPasswordCredentialProvider = true;
            var policy = shared.DefaultMonitoringPolicy.PasswordPolicy;
            policy.ExposedPasswordsOnly = true;
            policy.RootPasswordDetection = true;
            policy.UserAttributeBlockingPolicy.BlockUserDisplayName = true;

            var settings = new ClientSettingsProvider(new Fake<IReadOnlySharedSettingsProvider>().On("Load", (m, a) => shared).Object).GetGarsaviaClientSettings();

            Assert.True(settings.DisableSystemPasswordCredentialProvider);
            Assert.False(settings.PasswordPolicy.RejectCommonPasswords);
            Assert.True(settings.PasswordPolicy.RootPasswordDetection);
            Assert.True(settings.PasswordPolicy.BlockUserDisplayName);
            Assert.False(settings.PasswordPolicy.BlockUserName);
            Assert.Throws<InvalidOperationException>(() => new ClientSettingsProvider(new Fake<IReadOnlySharedSettingsProvider>().Object).GetGarsaviaClientSettings());
        }

        private sealed class Reporter
        {
            public GarsaviaClientSettings Settings = new GarsaviaClientSettings();
            public WindowsDomainPasswordPolicySettings WindowsPolicy = new WindowsDomainPasswordPolicySettings();
            public Func<string, string, IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase>> Reasons = (d, u) => new Dictionary<PasswordRejectionReason, MatchAttributesBase>();
            public readonly List<string> Asked = new List<string>();

            public StatusReporter Create()
            {
                return new StatusReporter(
                    new Fake<ILoggerService>().Object,
                    new Fake<IGarsaviaClientApiClient>().On("GetPasswordRejectionReasonForClient", (m, a) => { Asked.Add(a[0] + "\\" + a[1]); return Reasons((string)a[0], (string)a[1]); }).Object,
                    new Fake<IDomainIdentifier>().On("get_DomainName", (m, a) => "garsavia.test").Object,
                    new Fake<IPrincipalIdentifier>().On("SplitFqun", (m, a) => ((string)a[0]).Contains("\\") ? ((string)a[0]).Split('\\') : new string[0])
                                                    .On("GetUserNameFromFqun", (m, a) => ((string)a[0]).Substring(((string)a[0]).IndexOf('\\') + 1)).Object,
                    new Fake<IDomainPasswordPolicyProvider>().On("GetEffectiveWindowsPasswordPolicySettings", (m, a) => WindowsPolicy).Object,
                    new Fake<IClientSettingsProvider>().On("GetGarsaviaClientSettings", (m, a) => Settings).Object,
                    new Fake<global::ValdaTec.Abstract.IDomainNameConverter>().On("GetDnsNameFromDomainName", (m, a) => ((string)a[0]).ToLower() + ".test").Object);
            }
        }

        [Theory]
        [InlineData(0)]                          // STATUS_SUCCESS
        [InlineData(unchecked((int)0xC0000224))] // STATUS_PASSWORD_MUST_CHANGE
        [InlineData(unchecked((int)0xC000006E))] // STATUS_ACCOUNT_RESTRICTION
        public void ReportStatus_KeepsWindowsText_ForStatusesThatAreNoRejection(int status)
        {
            var reporter = new Reporter();

            ReportStatusResult result = reporter.Create().ReportStatus(status, 0, null, @"GARSAVIA\bob", 0, StatusIconKind.Warning, "stock");

            Assert.Equal("stock", result.Text);
            Assert.Equal(StatusIconKind.Warning, result.IconKind);
            Assert.Empty(reporter.Asked);
        }

        [Fact]
        public void ReportStatus_AsksForTheUsersDnsDomain_AndListsEachReasonOnce()
        {
            var reporter = new Reporter
            {
                Reasons = (d, u) => new Dictionary<PasswordRejectionReason, MatchAttributesBase> { { PasswordRejectionReason.Fuzzy, null }, { PasswordRejectionReason.RootFuzzy, null }, { PasswordRejectionReason.PersonalInfoEmail, null } }
            };

            ReportStatusResult named = reporter.Create().ReportStatus(ZenveLinJobTests.STATUS_PASSWORD_RESTRICTION, 0, null, @"GARSAVIA\bob", 0, StatusIconKind.None, "stock");
            reporter.Create().ReportStatus(ZenveLinJobTests.STATUS_PASSWORD_RESTRICTION, 0, null, "carol", 0, StatusIconKind.None, "stock");

            Assert.Equal(new[] { @"garsavia.test\bob", @"garsavia.test\carol" }, reporter.Asked);
            Assert.Equal(StatusIconKind.Error, named.IconKind);
            Assert.Equal(string.Join(Environment.NewLine, "Your new password was rejected because it", "",
                "• Is too similar to a known, compromised password", "• Contains your email address"), named.Text);
        }

        [Fact]
        public void ReportStatus_FallsBackToWindowsText_WithoutReasonsUserOrApi()
        {
            var reporter = new Reporter();
            Assert.Equal("stock", reporter.Create().ReportStatus(ZenveLinJobTests.STATUS_PASSWORD_RESTRICTION, 0, null, @"GARSAVIA\bob", 0, StatusIconKind.Error, "stock").Text);
            Assert.Equal("stock", reporter.Create().ReportStatus(ZenveLinJobTests.STATUS_PASSWORD_RESTRICTION, 0, null, null, 0, StatusIconKind.Error, "stock").Text);

            reporter.Reasons = (d, u) => throw new Exception("Error calling Garsavia API: Service Unavailable");
            Assert.Equal("stock", reporter.Create().ReportStatus(ZenveLinJobTests.STATUS_PASSWORD_RESTRICTION, 0, null, @"GARSAVIA\bob", 0, StatusIconKind.Error, "stock").Text);
        }

        [Fact]
        public void PolicyText_WithoutWindowsComplexity_NamesTheBlockedUserAttributes()
        {
            var reporter = new Reporter();
            reporter.Settings.PasswordPolicy.RootPasswordDetection = true;
            reporter.Settings.PasswordPolicy.BlockUserName = true;
            reporter.Settings.PasswordPolicy.BlockUserDisplayName = true;
            reporter.WindowsPolicy = new WindowsDomainPasswordPolicySettings { PasswordHistoryLength = 0, MinimumPasswordAge = 0, MaximumPasswordAge = 42, MinimumPasswordLength = 14 };

            Assert.Equal(string.Join(Environment.NewLine,
                "Your new password must:",
                "• not be similar to a compromised password",
                "• not be similar to your login name",
                "• not be similar to your name",
                "• contain at least 14 characters"), reporter.Create().GetPasswordPolicyDescriptiveText(null, @"GARSAVIA\alice"));
        }

        [Fact]
        public void PolicyText_IsEmpty_WhenTheSettingsCannotBeRead()
        {
            var failing = new StatusReporter(new Fake<ILoggerService>().Object, new Fake<IGarsaviaClientApiClient>().Object, new Fake<IDomainIdentifier>().Object,
                new Fake<IPrincipalIdentifier>().Object, new Fake<IDomainPasswordPolicyProvider>().Object,
                new Fake<IClientSettingsProvider>().On("GetGarsaviaClientSettings", (m, a) => throw new InvalidOperationException("no settings")).Object,
                new Fake<global::ValdaTec.Abstract.IDomainNameConverter>().Object);

            Assert.Equal(string.Empty, failing.GetPasswordPolicyDescriptiveText(null, @"GARSAVIA\alice"));
        }
    }
}
