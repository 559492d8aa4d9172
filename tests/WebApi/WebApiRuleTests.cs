using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using CalteRex.Abstract;
using Newtonsoft.Json.Linq;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.RemoteCommands;
using Xunit;

namespace Garsavia.Tests.WebApi
{
    /// <summary>
    /// The answers of the web API the programs rely on and how the API clients read them: not found, duplicates,
    /// settings stored and verified, usage summed per month, the published version.
    /// </summary>
    [Collection("Registry")]
    public class WebApiRuleTests : IDisposable
    {
        private readonly WebApiContext context = new WebApiContext();

        public void Dispose() => context.Dispose();

        private IGarsaviaApiClient Api => context.Service.Resolve<IGarsaviaApiClient>();

        [Fact]
        public void NoRejectionReasonPostedForTheUserReadsAsNone()
        {
            var reasons = context.Client.Resolve<IGarsaviaClientApiClient>().GetPasswordRejectionReasonForClient(WebApiContext.Domain, "nobody" + Guid.NewGuid().ToString("N"));

            Assert.Empty(reasons);
        }

        [Fact]
        public void ACommandAlreadyQueuedIsNotQueuedTwiceAndLeavesTheQueueWhenFinished()
        {
            string server = "webapi-" + Guid.NewGuid().ToString("N");
            var payload = new RemoteCommandRequestPayload { CommandType = RemoteCommandKind.PullLogs, ActiveDirectoryServerID = server };
            Api.CreateRemoteCommand(payload);
            Api.CreateRemoteCommand(payload);

            RemoteCommand command = Assert.Single(Api.GetPendingRemoteCommands(server));
            Assert.Equal(RemoteCommandState.Pending, command.Status);
            Api.UpdateRemoteCommand(command.Id, RemoteCommandState.Failed, "not run by the test");
            Assert.Empty(Api.GetPendingRemoteCommands(server));
        }

        [Fact]
        public void MailServerSettingsAreStoredVerifiedAgainstTheServerAndRemoved()
        {
            string domain = "webapi-" + Guid.NewGuid().ToString("N") + ".test";
            var smtp = new TcpListener(IPAddress.Loopback, 0);
            smtp.Start();
            try
            {
                Task greeting = smtp.AcceptTcpClientAsync().ContinueWith(t =>
                {
                    using (TcpClient connection = t.Result)
                    {
                        byte[] banner = Encoding.ASCII.GetBytes("220 mail.garsavia.test ESMTP\r\n");
                        connection.GetStream().Write(banner, 0, banner.Length);
                    }
                });
                var settings = new GarsaviaApiEmailServerSettingsData { SmtpHost = "127.0.0.1", SmtpPort = ((IPEndPoint)smtp.LocalEndpoint).Port, SenderEmailAddress = "alerts@garsavia.test" };
                Api.SetEmailServerSettings(domain, settings);

                Assert.Equal(settings.SmtpPort, Api.GetEmailServerSettings(domain).SmtpPort);
                Assert.True(Api.VerifyEmailServerSettings(domain, settings).IsValid);
                greeting.Wait(TimeSpan.FromSeconds(10));
            }
            finally
            {
                smtp.Stop();
            }

            GarsaviaApiAlertEmailSmtpServerDataValidationResult unreachable = Api.VerifyEmailServerSettings(domain, Api.GetEmailServerSettings(domain));
            Assert.False(unreachable.IsValid);
            Assert.Contains("not reachable", unreachable.Reason);

            Api.SetEmailServerSettings(domain, null);
            Assert.Null(Api.GetEmailServerSettings(domain));
        }

        [Fact]
        public void UsagePostedByTheServiceIsSummedForTheMonth()
        {
            string domain = "webapi-" + Guid.NewGuid().ToString("N") + ".test";
            var retry = context.Service.Resolve<IGarsaviaApiClientWithRetry>();
            foreach (int users in new[] { 12, 7 })
                retry.UploadUsageData(new LogUsageData<LogUsageUserCountDetail> { UsageType = UsageTypeKind.TierIVPeakPasswordUserCount, Details = new LogUsageUserCountDetail { Domain = domain, UserCount = users } });
            foreach (int checks in new[] { 5, 3 })
                retry.UploadUsageData(new LogUsageData<LogUsagePasswordChecksDetail> { UsageType = UsageTypeKind.TierIVCppStats, Details = new LogUsagePasswordChecksDetail { Domain = domain, Checks = checks, TotalMatches = 1 } });

            DateTime now = DateTime.UtcNow;
            Assert.Equal(12, Api.GetUserCountUsageData(domain, now.Month, now.Year).PeakUserCount);
            GetPasswordChecksUsageData cmp = Api.GetCmpUsageData(domain, now.Month, now.Year);
            Assert.Equal(8, cmp.Checks);
            Assert.Equal(2, cmp.TotalMatches);
            Assert.Equal(0, Api.GetPasswordChangeUsageData(domain, now.Month, now.Year).Checks);
        }

        [Fact]
        public void VersionCheckReadsThePublishedVersion()
        {
            JObject published = JObject.Parse(File.ReadAllText(Path.Combine(WebApiContext.ApiFolder, "version.json")));

            SelmeRioVersion version = Api.GetCurrentVersion();

            Assert.Equal(new SelmeRioVersion(string.Join(".", new[] { "Major", "Minor", "Build", "Revision" }.Select(x => (int)published[x]))), version);
        }
    }
}
