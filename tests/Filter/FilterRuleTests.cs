using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garsavia.Tests.ValdaTec;
using ObveRio.Abstract;
using ObveRio.Concrete.RequestProcessors;
using ObveRio.Models;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch.Enumeration;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Concrete.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Local.Settings;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.Logging;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.PolicyEnforcement;
using Xunit;

namespace Garsavia.Tests.Filter
{
    /// <summary>The rules and error paths the filter's requests rest on: request lines, reset and change enforcement, the custom dictionary.</summary>
    [Collection("Registry")]
    public class FilterRuleTests
    {
        private static readonly PasswordCheckMatchType[] Exact = { PasswordCheckMatchType.ExactMatch };

        private static IStreamReader Lines(params string[] lines)
        {
            var queue = new Queue<string>(lines);
            return new Fake<IStreamReader>().On("ReadLine", (m, a) => queue.Count > 0 ? queue.Dequeue() : null).Object;
        }

        private static PasswordFilterRequestProcessor FilterProcessor(SelmeRioSharedSettings shared, Action checkerCalled, List<AccountPasswordChangeState> states)
        {
            var policy = shared.DefaultMonitoringPolicy;
            return new PasswordFilterRequestProcessor(
                new Fake<ILoggerService>().Object,
                new Fake<ICompositeSettingsProvider>().On("Load", (m, a) => new SelmeRioCompositeSettings(shared, new SelmeRioLocalSettings(), new GarsaviaLoggingConfig())).Object,
                new Fake<IUserEffectivePolicyIdentifier>().On("GetEffectiveUserPolicy", (m, a) => new GetEffectiveUserPolicyResult("CN=Bob Baker,OU=Staff,DC=garsavia,DC=test", "00001f6a00000040800000000000000d", policy)).Object,
                new Fake<IActiveDirectoryPasswordChecker>().On("CheckPasswordOperation", (m, a) => { checkerCalled(); return new CheckPasswordOperationResult { DidNotCheck = true }; }).Object,
                new Fake<IClientRejectionReasonAdviser>().Object,
                new Fake<IActiveDirectoryUserLoader>().Object,
                new Fake<IAccountPasswordChangeStateTracker>().On("UpdateState", (m, a) => { states.Add((AccountPasswordChangeState)a[1]); return null; }).Object,
                new Fake<IUsageRecorder>().Object,
                () => new Fake<IAdAccessIssueStatusReporter>().Object);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("yes")]
        public void PasswordFilterRequestWithMissingOrInvalidLinesIsNotAnswered(string setOperation)
        {
            var lines = new[] { "bob", "Bob Baker", "N3w-Password!", setOperation }.Where(x => x != null).ToArray();
            var written = new List<string>();
            var writer = new Fake<IStreamWriter>().On("WriteLine", (m, a) => { written.Add((string)a[0]); return null; }).Object;

            Assert.Throws<InvalidDataException>(() => FilterProcessor(new SelmeRioSharedSettings(), () => { }, new List<AccountPasswordChangeState>())
                .ProcessRequest(CancellationToken.None, FilterService.PasswordFilter, Lines(lines), writer));
            Assert.Empty(written);
        }

        [Fact]
        public void ChangeNotificationWithInvalidRelativeIdIsNotAnswered()
        {
            var processor = new ChangePasswordNotifyRequestProcessor(new Fake<ILoggerService>().Object, null, null, null, null, null, null, null, null, null);

            Assert.Throws<InvalidDataException>(() => processor.ProcessRequest(CancellationToken.None, FilterService.PasswordChangeNotify,
                Lines("bob", "-5", "N3w-Password!"), new Fake<IStreamWriter>().Object));
        }

        [Theory]
        [InlineData("1", false, false)]
        [InlineData("1", true, true)]
        [InlineData("0", false, false)]
        public void PasswordIsCheckedOnlyWhenThePolicyEnforcesOnItsOperation(string setOperation, bool enforced, bool checkedExpected)
        {
            var shared = new SelmeRioSharedSettings();
            shared.DefaultMonitoringPolicy.PasswordPolicy.EnforceOnPasswordReset = enforced || setOperation == "0";
            shared.DefaultMonitoringPolicy.PasswordPolicy.EnforceOnPasswordChange = enforced || setOperation == "1";
            var checkerCalled = false;
            var states = new List<AccountPasswordChangeState>();
            var written = new List<string>();
            var writer = new Fake<IStreamWriter>().On("WriteLine", (m, a) => { written.Add((string)a[0]); return null; }).Object;

            var container = ContainerHolder.Container;
            ContainerHolder.Container = null;
            try
            {
                FilterProcessor(shared, () => checkerCalled = true, states)
                    .ProcessRequest(CancellationToken.None, FilterService.PasswordFilter, Lines("bob", "Bob Baker", "N3w-Password!", setOperation), writer);
            }
            finally
            {
                ContainerHolder.Container = container;
            }

            Assert.Equal(new[] { "1" }, written);
            Assert.Equal(checkedExpected, checkerCalled);
            Assert.Equal("Pending,Resolved", string.Join(",", states));
        }

        [Fact]
        public async Task CustomDictionaryTermsMatchInsideThePasswordIgnoringCaseOnlyWhenEnabled()
        {
            var shared = new SelmeRioSharedSettings();
            shared.CustomPasswordDictionary.DictionaryEntries = new[] { " Springfield ", "" };
            var checker = new LocalCustomDictionaryChecker(new LocalCustomDictionaryLoader());

            checker.LoadDictionary(shared);
            Assert.Equal(PasswordIntegrityStatus.NotCompromised, (await checker.CheckAsync("my-springfield-9", PasswordCheckMatchType.ExactMatch, Exact)).PasswordIntegrity);

            shared.CustomPasswordDictionary.Enabled = true;
            checker.LoadDictionary(shared);
            var match = await checker.CheckAsync("My-SPRINGFIELD-9", PasswordCheckMatchType.ExactMatch, Exact);
            Assert.Equal(PasswordIntegrityStatus.Compromised, match.PasswordIntegrity);
            Assert.Equal(new[] { "springfield" }, CheckPasswordResult.GetMatchAttributesAs<LocalDictionaryMatchAttributes>(match.MatchAttributes).Terms);
            Assert.Equal(PasswordIntegrityStatus.NotCompromised, (await checker.CheckAsync("Spring-field-9", PasswordCheckMatchType.ExactMatch, Exact)).PasswordIntegrity);
        }
    }
}
