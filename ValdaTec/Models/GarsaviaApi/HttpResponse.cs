/*
 * Wraps one API call outcome: either a local exception, or an HTTP status with its text, raw body
 * and deserialized data. Read-only properties classify that outcome.
 */
using System;
using System.Net;
using ValdaTec.Exceptions;

namespace ValdaTec.Models.GarsaviaApi
{
    public class HttpResponse<T> where T : class, new()
    {
        public HttpStatusCode? StatusCode { get; set; }
        public string StatusResponse { get; set; }
        public Exception ClientException { get; set; }
        public T Data { get; set; }
        public string RawData { get; set; }

        /// <summary>
        /// True only for a status below 300. For example, 204 succeeds and 302 does not; a local
        /// failure with no status never succeeds.
        /// </summary>
        public bool Success { get { return StatusCode.HasValue && StatusCode < HttpStatusCode.MultipleChoices; } }
        public bool Is5XX { get { return StatusCode.HasValue && StatusCode >= HttpStatusCode.InternalServerError; } }
        public bool IsLocalFailure { get { return ClientException != null;} }
        public bool IsMissingApiKeyError { get { return IsLocalFailure && ClientException is MissingApiKeyException; }}
        /// <summary>
        /// Prefers the local exception's message, then the status text, then the fixed fallback.
        /// </summary>
        public string Message
        {
            get
            {
                if (IsLocalFailure)
                {
                    return ClientException?.Message;
                }
                return StatusResponse ?? "Unknown failure";
            }
        }

        /// <summary>
        /// These three checks tell 401 responses apart by exact, case-sensitive status text.
        /// </summary>
        public bool IsInactiveAccount { get { return StatusCode == HttpStatusCode.Unauthorized && string.Equals(StatusResponse, "Inactive account");} }
        public bool IsInactiveKey { get { return StatusCode == HttpStatusCode.Unauthorized && string.Equals(StatusResponse, "Inactive key");} }
        public bool IsInvalidKey { get { return StatusCode == HttpStatusCode.Unauthorized && string.Equals(StatusResponse, "Unauthorized");} }
    }
}
