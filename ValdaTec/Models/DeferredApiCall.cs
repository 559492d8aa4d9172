/*
 * Records one API call held for later sending: its HTTP verb, URL and payload, plus its creation
 * time, attempt count and flags.
 */
using System;

namespace ValdaTec.Models
{
    public class DeferredApiCall
    {
        public DateTime CreatedOn { get; set; }
        public int AttemptCount { get; set; }
        public DateTime? LastAttemptedOn { get; set; }
        public string Verb { get;set; }
        public string Url  { get; set; }
        public object Payload { get; set; }
        public bool DelegateOnly { get; set; } 
        public bool Ready { get; set; }
    }
}
