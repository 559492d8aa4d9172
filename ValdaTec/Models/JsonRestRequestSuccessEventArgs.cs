/*
 * Event data for a successful JSON REST request, carrying only its API URL.
 */
using System;

namespace ValdaTec.Models
{
    public class JsonRestRequestSuccessEventArgs : EventArgs
    {
        public ApiUrl ApiUrl { get; }
        
        public JsonRestRequestSuccessEventArgs(ApiUrl apiUrl)
        {
            ApiUrl = apiUrl;
        }
    }
}
