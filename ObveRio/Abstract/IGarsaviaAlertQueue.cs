using System;
using System.Threading;
using ObveRio.Models;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;

namespace ObveRio.Abstract
{
    public interface IGarsaviaAlertQueue
    {
        event EventHandler<AlertQueueFullEventArgs> AlertQueueFull;

        void EnqueueCompromiseAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user);
        void EnqueueCompromiseResolvedAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user);
        void EnqueueCompromiseResolvedConfigChangedAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user);
        void EnqueueCompromiseResolvedUserDeletedAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user);
        void EnqueueDelayedActionTakenAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user);
        void EnqueueCompromiseManualActionTakenAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user);
        void PushAnyAlertsToDacQueue(CancellationToken cancelToken);
        void PushCompromiseAndRemediationAlertsToDacQueue(CancellationToken cancelToken);
        void PushResolutionAlertsToDacQueue(CancellationToken cancelToken);
    }
}
