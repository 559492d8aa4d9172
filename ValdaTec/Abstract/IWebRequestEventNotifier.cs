/*
 * Declares a notifier whose two Notify methods take the same args types as the RequestSuccess and
 * RequestFailed events, so a call's args can be passed directly to subscribers.
 */
using ValdaTec.Models;
using System;

namespace ValdaTec.Abstract
{
    public interface IWebRequestEventNotifier
    {
        void NotifyWebRequestSuccess(JsonRestRequestSuccessEventArgs successEventArgs);
        void NotifyWebRequestFailed(JsonRestRequestFailedEventArgs failedEventArgs);

        event EventHandler<JsonRestRequestSuccessEventArgs> RequestSuccess;
        event EventHandler<JsonRestRequestFailedEventArgs> RequestFailed;
    }
}
