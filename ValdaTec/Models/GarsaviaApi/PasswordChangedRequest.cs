/*
 * Payload reporting that a user's password changed under an effective policy, with a flag for
 * administrative resets. Id mirrors ClientId for the deferrable request contract and is excluded
 * from JSON serialization.
 */
using System;
using ValdaTec.Models.PolicyEnforcement;
using Newtonsoft.Json;

namespace ValdaTec.Models.GarsaviaApi
{
    public class PasswordChangedRequest : IDeferrableApiRequest
    {
        public string ClientId { get; set; }
        [JsonIgnore]
        public string Id { get { return ClientId; } }
        public string Domain { get; set; }
        public string EffectivePolicyId { get; set; }
        public string EffectivePolicyName { get; set; }
        public string Username { get; set; }
        public string Upn { get; set; }
        public string EmailAddress { get; set; }
        public DateTime Timestamp { get; set; }
        public bool IsAdministrativeReset { get; set; }
    }
}
