using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Autofac;
using Garsavia.Tests.ValdaTec;
using Newtonsoft.Json.Linq;
using ValdaTec;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using Xunit;
using ZenveLin;
using ZenveLin.Abstract;
using ZenveLin.Models;

namespace Garsavia.Tests.ZenveLin
{
    /// <summary>
    /// Puts the domain's shared settings the tests rely on into the AD stand-in (through the provider's own container)
    /// and puts back what was there before. The provider's data folder is a new one, so no settings cached by an earlier
    /// run of the client utility are read: the provider reads them from AD, as on a client with nothing cached yet.
    /// </summary>
    public sealed class TestDomainSettingsFixture : IDisposable
    {
        private readonly IAdDataAccessProvider directory;
        private readonly string settingsDn;
        private readonly JObject previous;
        private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "garsavia-zenvelin-tests-" + Guid.NewGuid().ToString("N"));

        public TestDomainSettingsFixture()
        {
            directory = ZenveLinContainer.Instance.Resolve<IAdDataAccessProvider>();
            RegistryCollection.ResetTestRoot();
            Directory.CreateDirectory(dataFolder);
            Constants.LocalStorage.CurrentAppDataFolder = dataFolder;

            settingsDn = AdContainerId.GarsaviaGlobalSettingsVersion().DistinguishedName.ToString();
            previous = directory.ObjectExists(settingsDn) ? directory.ReadUrlPayload<JObject>(settingsDn) : null;

            var settings = new SelmeRioSharedSettings { ApiKey = "zenvelin-tests-api-key" };
            settings.Client.DisableSystemPasswordCredentialProvider = true;
            settings.Client.DisableGarsaviaCredentialProvider = false;
            settings.CustomPasswordDictionary.Enabled = true;
            var policy = settings.DefaultMonitoringPolicy.PasswordPolicy;
            policy.FuzzyPasswordMatching = false;
            policy.ExposedPasswordsOnly = false;
            policy.UserAttributeBlockingPolicy.BlockUserEmail = true;
            policy.PasswordSimilarityBlockingPolicy.Enabled = true;
            directory.WriteUrlPayload(settingsDn, settings);
        }

        public void Dispose()
        {
            if (previous != null)
            {
                directory.WriteUrlPayload(settingsDn, previous);
            }
            else
            {
                directory.DeleteObject(settingsDn, false);
            }

            Constants.LocalStorage.CurrentAppDataFolder = null;
            try { Directory.Delete(dataFolder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The provider's jobs as LogonUI runs them for a password change: the filter through its COM entry class, and the
    /// two texts the provider's credential builds (policy text, rejection reason) through the process's container.
    /// </summary>
    [Collection("Registry")]
    public class ZenveLinJobTests : IClassFixture<TestDomainSettingsFixture>
    {
        internal const int STATUS_PASSWORD_RESTRICTION = unchecked((int)0xC000006C);

        private static readonly Guid SmartcardCredentialProviderClsid = new Guid("8FD7E19C-3BF7-489B-A72C-846AB3678C96");

        public ZenveLinJobTests(TestDomainSettingsFixture fixture)
        {
        }

        [Fact]
        public void Filter_HidesWindowsPasswordTile_WhenTheDomainSettingsSaySo()
        {
            Type entryType = typeof(ComConstants).Assembly.GetType("ZenveLin.GarsaviaCredentialProviderFilterComEntry", true);
            object filter = Activator.CreateInstance(entryType);
            Guid[] providers = { ComConstants.SystemPasswordCredentialProviderClsid, new Guid(ComConstants.GarsaviaCredentialProviderClsid), SmartcardCredentialProviderClsid };

            IntPtr clsids = Marshal.AllocHGlobal(16 * providers.Length);
            IntPtr allow = Marshal.AllocHGlobal(4 * providers.Length);
            try
            {
                for (int i = 0; i < providers.Length; i++)
                {
                    Marshal.Copy(providers[i].ToByteArray(), 0, IntPtr.Add(clsids, 16 * i), 16);
                    Marshal.WriteInt32(allow, 4 * i, 1);
                }

                int hr = (int)entryType.GetInterface("ZenveLin.ICredentialProviderFilterCorrected").GetMethod("Filter")
                    .Invoke(filter, new[] { ZenveLinRuleTests.Scenario("CPUS_CHANGE_PASSWORD"), 0u, clsids, allow, (uint)providers.Length });

                Assert.Equal(0, hr);
                Assert.Equal(new[] { 0, 1, 1 }, new[] { Marshal.ReadInt32(allow, 0), Marshal.ReadInt32(allow, 4), Marshal.ReadInt32(allow, 8) });
            }
            finally
            {
                Marshal.FreeHGlobal(clsids);
                Marshal.FreeHGlobal(allow);
            }
        }

        [Fact]
        public void Credential_PolicyText_DescribesDomainSettingsAndWindowsPolicy()
        {
            // alice is in Finance, so the Finance PSO (14 characters) is her Windows policy rather than the domain's (8)
            string text = ZenveLinContainer.Instance.Resolve<IStatusReporter>().GetPasswordPolicyDescriptiveText(null, @"GARSAVIA\alice");

            Assert.Equal(string.Join(Environment.NewLine,
                "Your new password must:",
                "• not be a compromised password",
                "• not be a common password",
                "• not contain your email address",
                "• not be too similar to your current password",
                "• not contain a word restricted by your administrator",
                "• not match one of your last 24 passwords",
                "• be at least 1 day(s) since your last password change",
                "• not be similar to your name",
                "• not be similar to your login name",
                "• contain a numeric character",
                "• contain a special character",
                "• contain at least 14 characters"), text);
        }

        [Fact]
        public void Credential_ReportResult_ShowsTheReasonsTheDomainControllerPosted()
        {
            // what the service on the domain controller posts after its password filter refused carol's new password
            const string rejection = "{\"ClientId\":\"3b0c6c1e9f8a4d2b8e5f7a6c1d2e3f40\",\"Domain\":\"GARSAVIA.TEST\",\"EffectivePolicyId\":\"00000000000000000000000000000000\"," +
                                     "\"EffectivePolicyName\":\"Primary\",\"Username\":\"CAROL\",\"Upn\":\"CAROL@GARSAVIA.TEST\",\"EmailAddress\":\"carol@garsavia.test\"," +
                                     "\"Timestamp\":\"2026-12-10T19:00:00Z\",\"RejectionReasons\":[\"Fuzzy\",\"CustomDictionary\"]," +
                                     "\"RejectionReasonItems\":[{\"RejectionReason\":1,\"Data\":null},{\"RejectionReason\":3,\"Data\":null}],\"IsAdministrativeReset\":false}";
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Authorization] = "basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("Garsavia API key"));
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.UploadString("https://app-api.vendor.example/ad/password-rejection-reason", rejection);
            }

            ReportStatusResult result = ZenveLinContainer.Instance.Resolve<IStatusReporter>()
                .ReportStatus(STATUS_PASSWORD_RESTRICTION, 0, null, @"GARSAVIA\carol", 0, StatusIconKind.Error, "stock text");

            Assert.Equal(StatusIconKind.Error, result.IconKind);
            Assert.Equal(string.Join(Environment.NewLine, "Your new password was rejected because it", "",
                "• Is too similar to a known, compromised password",
                "• Contains a term your administrators have blocked"), result.Text);
        }
    }
}
