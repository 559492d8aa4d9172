/*
 * Declares a queue of deferred HTTP API calls. SubmitCall takes a method, a URL and a payload
 * class implementing IDeferrableApiRequest, and PushToApi is the cancellable push step. A stalled
 * push raises an event carrying the queue item, and a completed push raises a plain EventHandler
 * event.
 */
using ValdaTec.Models;
using ValdaTec.Models.Events;
using ValdaTec.Models.GarsaviaApi;
using System;
using System.Net.Http;
using System.Threading;

namespace ValdaTec.Abstract
{
    public interface IDeferredApiCallProvider
    {
        event EventHandler<DeferredApiCallQueueItemEventArgs> QueuePushStalled;
        event EventHandler QueuePushCompleted;

        void SubmitCall<T>(HttpMethod method, string url, T payload, bool delegateOnly, bool tryImmediate) where T : class, IDeferrableApiRequest, new();

        void PushToApi(CancellationToken cancelToken);
    }
}
