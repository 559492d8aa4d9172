using System.Net;

namespace ValdaTec.Models
{
    /// <summary>
    /// Provides details about a single deferred api call item that has stalled. This serves as a companion to the
    /// SVH_WAITINGQUEUE_STALLED service health status.
    /// </summary>
    public class ServiceHealthStatusDacQueueStalledDetails
    {
        public string ContainerDn { get; set; }
        public DeferredApiCall Record { get; set; }

        /// <summary>
        /// Empty if the error is local.
        /// </summary>
        public HttpStatusCode? StatusCode { get; set; }
        
        /// <summary>
        /// If StatusCode has a value, then Message represents the text returned by the Garsavia API. If StatusCode is empty,
        /// Message represents a local error message.
        /// </summary>
        public string Message { get; set; }

        public override string ToString()
        {
            // Gives the enum name, so 404 prints as "NotFound"; numbers without a named value
            // print as digits.
            var statusCodeValue = StatusCode.HasValue ? StatusCode.ToString() : null;
            var statusCodeText = statusCodeValue ?? "N/A";
            // Record must be set before calling this, or dereferencing Url throws.
            return $"API URL: {Record.Url}\r\n" +
                   $"API Status Code: {statusCodeText}\r\n" +
                   $"API Response or Local Error: {Message}\r\n" +
                   $"Queue Item DN: {ContainerDn}";
        }
    }
}
