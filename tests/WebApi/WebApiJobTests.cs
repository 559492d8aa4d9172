using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using CalteRex.Abstract;
using ObveRio.Abstract;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.PolicyEnforcement;
using ValdaTec.Models.RemoteCommands;
using Xunit;

namespace Garsavia.Tests.WebApi
{
    /// <summary>
    /// The jobs that go through the web API, run through the service's and the client utility's own containers
    /// against the web API stand-in (stubs/api, started by .ci/run).
    /// </summary>
    [Collection("Registry")]
    public class WebApiJobTests : IDisposable
    {
        private readonly WebApiContext context = new WebApiContext();

        public void Dispose() => context.Dispose();

        [Fact]
        public void ClientFindsACompromisedPasswordByPartialHashesOnly()
        {
            var client = context.Client.Resolve<IGarsaviaClientApiClient>();
            var settings = context.RestSettings(context.Client);

            Assert.Equal(PasswordIntegrityStatus.Compromised, client.CheckPassword("Summer2024!", settings).PasswordIntegrity);
            Assert.Equal(PasswordIntegrityStatus.NotCompromised, client.CheckPassword("Tq4-" + Guid.NewGuid(), settings).PasswordIntegrity);
            byte[] ntlmOfPassword1 = Utilities.FromHexString("64f12cddaa88057e06a81b54e73b949b");
            Assert.Equal(PasswordIntegrityStatus.Compromised, client.CheckNtlmHash(ntlmOfPassword1, settings).PasswordIntegrity);
        }

        [Fact]
        public void ServiceChecksAPasswordAndTheClientReadsTheRejectionReasonItPosted()
        {
            var service = context.Service.Resolve<IGarsaviaApiClient>();
            var settings = context.RestSettings(context.Service);
            CheckPasswordResult listed = service.CheckPassword("Password1", settings);
            Assert.Equal(PasswordIntegrityStatus.Compromised, listed.PasswordIntegrity);
            Assert.True(listed.RevealedInExposure);
            Assert.Equal(PasswordIntegrityStatus.NotCompromised, service.CheckPassword("Tq4-" + Guid.NewGuid(), settings).PasswordIntegrity);

            string user = "webapi" + Guid.NewGuid().ToString("N").Substring(0, 8);
            context.Service.Resolve<IGarsaviaApiClientWithRetry>().PostPasswordRejectionReason("default", "Default policy", user, user + "@garsavia.test", null,
                new Dictionary<PasswordRejectionReason, MatchAttributesBase> { [PasswordRejectionReason.Compromised] = null, [PasswordRejectionReason.TooShort] = null }, false);

            var reasons = context.Client.Resolve<IGarsaviaClientApiClient>().GetPasswordRejectionReasonForClient(WebApiContext.Domain, user);
            Assert.Equal(new[] { PasswordRejectionReason.Compromised, PasswordRejectionReason.TooShort }, reasons.Keys.OrderBy(x => x).ToArray());
        }

        [Fact]
        public void ApiKeyValidatorReportsTheKeyAsInvalid()
        {
            Assert.Equal(ApiKeyStatus.InvalidKey, context.Service.Resolve<IApiKeyValidator>().Validate("any-key"));
        }

        [Fact]
        public void PullLogsCommandIsFetchedRunAndItsArchiveUploaded()
        {
            string logs = Constants.LocalStorage.LogsFolder;
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(logs, "webapi-test.log"), "pull logs test");
            var api = context.Service.Resolve<IGarsaviaApiClient>();
            string machineId = context.Service.Resolve<IMachinePersistentSettings>().MachineId;
            api.CreateRemoteCommand(new RemoteCommandRequestPayload { CommandType = RemoteCommandKind.PullLogs, ActiveDirectoryServerID = machineId });
            string id = api.GetPendingRemoteCommands(machineId).Single(x => x.Kind == RemoteCommandKind.PullLogs).Id;

            context.Service.Resolve<IRemoteCommandQueueProcessor>().ProcessQueue(CancellationToken.None);

            Assert.Empty(api.GetPendingRemoteCommands(machineId));
            string zip = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(WebApiContext.ApiDataFolder, "logs-" + id + ".zip")));
            Assert.StartsWith("PK", zip);
            Assert.Contains("webapi-test.log", zip);
        }

        [Fact]
        public void CredentialPairCheckFindsOnlyTheExposedPair()
        {
            var sdk = context.Client.Resolve<IGarsaviaSdk>();

            Assert.True(sdk.CheckCredentials("Alice", "Autumn2023!").Result);
            Assert.False(sdk.CheckCredentials("Alice", "Autumn2024!").Result);
        }
    }
}
