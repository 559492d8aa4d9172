/*
 * Extends the client that checks a plain-text password or hash. It adds a per-user lookup of
 * password rejection reasons with their match attributes, and sends client telemetry.
 */
using System.Collections.Generic;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.PolicyEnforcement;

namespace CalteRex.Abstract
{
    public interface IGarsaviaClientApiClient : ICheckPlainTextPasswordOrHashApiClient
    {
        IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> GetPasswordRejectionReasonForClient(string domain, string username);
        void SendTelemetry(ClientTelemetryData clientTelemetryData);
    }
}
