using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Threading;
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
            // as the example does: the provider wraps the stand-in of Windows' password provider, its tile alice's
            var windowsProvider = (ISystemPasswordCredentialProviderFactory)Activator.CreateInstance(
                Type.GetType("SystemPasswordCredentialProvider.PasswordProviderFactory, SystemPasswordCredentialProvider", true), @"GARSAVIA\alice");
            ZenveLinContainer.HostRegistrations = builder => builder.RegisterInstance(windowsProvider);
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
    /// The provider's jobs as LogonUI runs them for a password change, through their COM entry classes: the filter, and
    /// the provider over the stand-in of Windows' password provider with its policy field and rejection text.
    /// </summary>
    [Collection("Registry")]
    public class ZenveLinJobTests : IClassFixture<TestDomainSettingsFixture>
    {
        internal const int STATUS_PASSWORD_RESTRICTION = unchecked((int)0xC000006C);

        private const string Provider = "ZenveLin.Interop.ICredentialProvider";

        private const string Credential = "ZenveLin.Interop.ICredentialProviderCredential";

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
        public void Provider_ChangePassword_ShowsThePolicyTextAndTheReasonsTheDomainControllerPosted()
        {
            // what the service on the domain controller posts after its password filter refused alice's new password
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Authorization] = "basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("Garsavia API key"));
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.UploadString("https://app-api.vendor.example/ad/password-rejection-reason",
                    "{\"Domain\":\"GARSAVIA.TEST\",\"Username\":\"ALICE\",\"Upn\":\"ALICE@GARSAVIA.TEST\",\"RejectionReasons\":[\"Compromised\",\"UsernameMatch\"]," +
                    "\"RejectionReasonItems\":[{\"RejectionReason\":0},{\"RejectionReason\":6}],\"IsAdministrativeReset\":false}");
            }

            // LogonUI's calls, on the entry class it creates by CLSID
            object provider = Activator.CreateInstance(typeof(ComConstants).Assembly.GetType("ZenveLin.GarsaviaCredentialProviderComEntry", true));
            Assert.Equal(0, Call(provider, Provider, "SetUsageScenario", ZenveLinRuleTests.Scenario("CPUS_CHANGE_PASSWORD"), 0u));
            object[] count = { 0u };
            Call(provider, Provider, "GetFieldDescriptorCount", count);
            IntPtr slot = Marshal.AllocHGlobal(IntPtr.Size);
            Call(provider, Provider, "GetFieldDescriptorAt", (uint)count[0] - 1, slot);
            object last = Marshal.PtrToStructure(Marshal.ReadIntPtr(slot), typeof(ComConstants).Assembly.GetType("ZenveLin.Interop._CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR", true));
            Marshal.FreeHGlobal(slot);
            Assert.Equal(new object[] { 6u, 100u, "Password Policy" }, new[] { count[0], Value(last, "dwFieldID"), Value(last, "pszLabel") });

            object[] at = { 0u, null };
            Assert.Equal(0, Call(provider, Provider, "GetCredentialAt", at));
            var events = new CredentialEvents();
            Assert.Equal(0, Call(at[1], Credential, "Advise", events.GetTransparentProxy()));
            Assert.True(events.PolicyTextSet.WaitOne(TimeSpan.FromMinutes(1)));
            // alice is in Finance, so the Finance PSO (14 characters) is her Windows policy rather than the domain's (8)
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
                "• contain at least 14 characters"), events.PolicyText);

            Call(at[1], Credential, "SetStringValue", 2u, "Winter2025!");
            Call(at[1], Credential, "SetStringValue", 3u, "Ledger-Spring-2026");
            Call(at[1], Credential, "SetStringValue", 4u, "Ledger-Spring-2026");
            object[] serialization = new object[4];
            Call(at[1], Credential, "GetSerialization", serialization);
            Assert.Equal("CPGSR_RETURN_CREDENTIAL_FINISHED", serialization[0].ToString());

            object[] refused = { STATUS_PASSWORD_RESTRICTION, 0, null, null };
            object[] changed = { 0, 0, null, null };
            Call(at[1], Credential, "ReportResult", refused);
            Call(at[1], Credential, "ReportResult", changed);
            Assert.Equal(new[] { "CPSI_ERROR", "CPSI_SUCCESS" }, new[] { refused[3].ToString(), changed[3].ToString() });
            Assert.Equal(string.Join(Environment.NewLine, "Your new password was rejected because it", "",
                "• Is known to be compromised",
                "• Contains your Windows username"), refused[2]);
            Assert.Equal("Your password has been changed.", changed[2]);
        }

        private static int Call(object target, string interfaceName, string method, params object[] args)
        {
            return (int)target.GetType().GetInterface(interfaceName).GetMethod(method).Invoke(target, args);
        }

        private static object Value(object structure, string field)
        {
            return structure.GetType().GetField(field).GetValue(structure);
        }

        /// <summary>LogonUI's events for the credential (an embedded interop interface, so a proxy): keeps the policy text.</summary>
        private sealed class CredentialEvents : RealProxy
        {
            public readonly ManualResetEvent PolicyTextSet = new ManualResetEvent(false);

            public CredentialEvents()
                : base(typeof(ComConstants).Assembly.GetType("ZenveLin.Interop.ICredentialProviderCredentialEvents2", true))
            {
            }

            public string PolicyText { get; private set; }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                if (call.MethodName == "SetFieldString" && Equals(call.GetArg(1), 100u))
                {
                    PolicyText = (string)call.GetArg(2);
                    PolicyTextSet.Set();
                }

                return new ReturnMessage(0, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
