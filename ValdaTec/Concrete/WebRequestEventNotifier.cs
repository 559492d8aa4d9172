/*
 * Relays REST request outcomes as RequestSuccess and RequestFailed events. Each event is raised
 * inside a delegate handed to the task factory rather than directly in the caller's code.
 */
using System;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;

namespace ValdaTec.Concrete
{
    public class WebRequestEventNotifier : IWebRequestEventNotifier
    {
        private readonly ITaskFactory taskFactory;

        public WebRequestEventNotifier(ITaskFactory taskFactory)
        {
            this.taskFactory = taskFactory;
        }
        
        public void NotifyWebRequestSuccess(JsonRestRequestSuccessEventArgs successEventArgs)
        {
            taskFactory.Run(() =>
            {
                // The event field is read when the delegate runs, not when Notify is called, so
                // the subscribers present at that moment are the ones notified.
                RequestSuccess?.Invoke(this, successEventArgs);
            });
        }

        public void NotifyWebRequestFailed(JsonRestRequestFailedEventArgs failedEventArgs)
        {
            taskFactory.Run(() =>
            {
                RequestFailed?.Invoke(this, failedEventArgs);
            });
        }

        public event EventHandler<JsonRestRequestSuccessEventArgs> RequestSuccess;
        public event EventHandler<JsonRestRequestFailedEventArgs> RequestFailed;
    }
}
