using System;
using System.Linq;
using Autofac;
using Garsavia.Tests.ValdaTec;
using Newtonsoft.Json.Linq;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Local.Settings;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.Logging;
using ValdaTec.Models.PolicyEnforcement;
using Xunit;

namespace Garsavia.Tests.Filter
{
    /// <summary>
    /// Each request of the LSA password filter, sent to the relay of the service's own container, on the stand-in AD
    /// (seed user bob in OU=Staff) and the web API stand-in.
    /// </summary>
    [Collection("Registry")]
    public class FilterRequestTests : IClassFixture<FilterService>
    {
        private readonly FilterService service;

        public FilterRequestTests(FilterService service)
        {
            this.service = service;
        }

        [Fact]
        public void InitializeChangeNotifyAnswersReady()
        {
            Assert.Equal("1", service.Send(FilterService.InitializeChangeNotify));
        }

        [Theory]
        [InlineData("Sh0rt-Pw", "0", "TooShort")]
        [InlineData("Password123!", "0", "Compromised")]
        [InlineData("Visit-Springfield-42", "0", "LocalDictionaryMatch")]
        [InlineData("Tr4vel-Kettle-Orbit", "1", null)]
        public void PasswordFilterRejectsWithTheReasonOrAccepts(string password, string answer, string reason)
        {
            Assert.Equal(answer, service.Send(FilterService.PasswordFilter, "bob", "Bob Baker", password, "0"));

            if (reason != null)
            {
                var posted = FilterService.ReadApi("password-rejection-reason?domain=garsavia.test&username=bob");
                Assert.Equal(new[] { reason }, posted["RejectionReasons"].Select(x => (string)x).ToArray());
            }
        }

        [Fact]
        public void PasswordChangeNotifyRecordsTheAcceptedChange()
        {
            var start = DateTime.UtcNow.AddSeconds(-1);
            Assert.Equal("1", service.Send(FilterService.PasswordFilter, "bob", "Bob Baker", "Quiet-Harbor-Lamp7", "0"));

            Assert.Equal("0", service.Send(FilterService.PasswordChangeNotify, "bob", "1105", "Quiet-Harbor-Lamp7"));

            var changes = (JArray)FilterService.ReadApi("password-changed");
            Assert.Contains(changes, x => (string)x["Username"] == "BOB" && (DateTime)x["Timestamp"] >= start
                                          && (string)x["EffectivePolicyId"] == Guid.Empty.ToString("N"));
        }

        [Fact]
        public void UnknownContentTypeIsRefusedWithoutAnswer()
        {
            Assert.Null(service.Send("11111111-2222-3333-4444-555555555555", "bob", "Bob Baker", "Tr4vel-Kettle-Orbit", "0"));
        }

        [Fact]
        public void IncompleteRequestGetsNoAnswer()
        {
            Assert.Null(service.Send(FilterService.PasswordFilter, "bob", "Bob Baker"));
        }

        [Fact]
        public void PasswordIsNotCheckedWithoutAnApiKey()
        {
            var shared = new SelmeRioSharedSettings { ApiKey = string.Empty };
            var policy = shared.DefaultMonitoringPolicy;
            policy.PasswordPolicy.MinimumPasswordLengthPolicy.Enabled = true;
            var context = new CheckPasswordOperationContext(new SelmeRioCompositeSettings(shared, new SelmeRioLocalSettings(), new GarsaviaLoggingConfig()),
                policy, new ActiveDirectoryUserCredentials { AccountName = "bob", Password = "short" }, null, false, false);

            var result = service.Container.Resolve<IActiveDirectoryPasswordChecker>().CheckPasswordOperation(context);

            Assert.True(result.DidNotCheck);
            Assert.Equal(PasswordIntegrityStatus.Unknown, result.PasswordIntegrity);
        }
    }
}
