/*
 * Event data for a failed JSON REST request, carrying the API URL and the exception.
 */
using System;

namespace ValdaTec.Models
{
    public class JsonRestRequestFailedEventArgs : EventArgs
    {
        public ApiUrl ApiUrl { get; }
        public Exception Exception { get; }

        public JsonRestRequestFailedEventArgs(ApiUrl apiUrl, Exception ex)
        {
            ApiUrl = apiUrl;
            Exception = ex;
        }
    }
}
