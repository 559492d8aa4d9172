using System;
using System.Net;

namespace ValdaTec.Exceptions
{
    /// <summary>
    /// Thrown when an HTTP call returned a non-success status code.
    /// </summary>
    public class HttpStatusException : Exception
    {
        public HttpStatusException(string message, HttpStatusCode statusCode, string responseBody, Exception innerException)
            : base(message, innerException)
        {
            StatusCode = statusCode;
            ResponseBody = responseBody;
        }

        /// <summary>
        /// HTTP status code of the response.
        /// </summary>
        public HttpStatusCode StatusCode { get; }

        /// <summary>
        /// Error text read from the response body (may be empty).
        /// </summary>
        public string ResponseBody { get; }
    }
}
