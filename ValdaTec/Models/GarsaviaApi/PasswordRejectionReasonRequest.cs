/*
 * Payloads for password rejection reporting and for alert email templates.
 * PasswordRejectionReasonData carries rejection reasons both as plain strings and as typed items
 * with their match attributes. The response type adds nothing to it. The request adds client,
 * domain, policy and user identity, with Id mirroring ClientId and excluded from JSON. The
 * template and settings classes hold logo sizing, HTML template text and branding strings.
 */
using System;
using System.Collections.Generic;
using ValdaTec.Models.PolicyEnforcement;
using Newtonsoft.Json;

namespace ValdaTec.Models.GarsaviaApi
{
    public class PasswordRejectionReasonDataItem
    {
        /// <summary>
        /// Pairs a reason with the match attributes that explain it.
        /// </summary>
        public PasswordRejectionReason RejectionReason { get; set; }
        public MatchAttributesBase Data { get; set; }
    }

    public class GarsaviaAlertEmailTemplateData
    {
        public int DefaultLogoWidth { get; set; }
        public int DefaultLogoHeight { get; set; }
        public int DefaultLogoPadding { get; set; }
        public int CustomLogoWidth { get; set; }
        public int CustomLogoHeight { get; set; }
        public int CustomLogoPadding { get; set; }
        public string DefaultLogo { get; set; }
        public string HtmlTemplate { get; set; }
    }

    public class GarsaviaApiAlertEmailSettings
    {
        public string CompanyName { get; set; }
        public string Logo { get; set; }
        public string IntroText { get; set; }
        public string FooterText { get; set; }
    }

    public class PasswordRejectionReasonResponse : PasswordRejectionReasonData
    {
    }

    public class PasswordRejectionReasonData
    {
        /// <summary>
        /// Both lists start empty, so a new object serializes them as empty arrays rather than
        /// null.
        /// </summary>
        public List<string> RejectionReasons { get; set; } = new List<string>();
        public List<PasswordRejectionReasonDataItem> RejectionReasonItems { get; set; } = new List<PasswordRejectionReasonDataItem>();
    }

    public class PasswordRejectionReasonRequest : PasswordRejectionReasonData, IDeferrableApiRequest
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
