using System;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Exceptions
{
    /// <summary>
    /// A deferred API call failed too many times; the queue stops behind it until it goes through.
    /// </summary>
    public class DeferredApiCallStalledException : Exception
    {
        public DeferredApiCallStalledException(string containerDn, DeferredApiCall record, HttpResponse<object> response)
            : base($"Deferred API call {containerDn} failed {record?.AttemptCount} times: {response?.StatusCode} {response?.ClientException?.Message}")
        {
            ContainerDn = containerDn;
            Record = record;
            Response = response;
        }

        /// <summary>Distinguished name of the container holding the call.</summary>
        public string ContainerDn { get; }

        public DeferredApiCall Record { get; }

        /// <summary>Response of the last attempt.</summary>
        public HttpResponse<object> Response { get; }
    }
}
