using Newtonsoft.Json;

namespace ValdaTec.Models.GarsaviaApi
{
    /// <summary>
    /// Alert posted to the alerts endpoint of the AD API, which sends the notification emails.
    /// </summary>
    public class SendAlertRequest : IDeferrableApiRequest
    {
        public SendAlertRequest()
        {
            Recipients = new string[0];
            Details = new AlertDetails();
        }

        /// <summary>
        /// Client-side identifier of the alert (not the server id).
        /// </summary>
        public string ClientAlertId { get; set; }

        [JsonIgnore]
        public string Id => ClientAlertId;

        /// <summary>
        /// Machine id of the server sending the alert.
        /// </summary>
        public string ServerId { get; set; }

        public AlertType AlertType { get; set; }

        public AlertFlags Flags { get; set; }

        /// <summary>
        /// Administrator email addresses the alert is sent to.
        /// </summary>
        public string[] Recipients { get; set; }

        public bool IsTest { get; set; }

        public AlertDetails Details { get; set; }
    }
}
