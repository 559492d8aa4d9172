using System;
using System.Threading;
using ObveRio.Models;

namespace ObveRio.Abstract
{
    public interface IAccountPasswordChangeStateTracker
    {
        TimeSpan WaitForStateUpdateDelay { get; set; }

        void UpdateState(string accountNativeGuid, AccountPasswordChangeState newState, bool isSetOperation);
        (AccountPasswordChangeState NewState, bool IsSetOperation) WaitForStateUpdate(string accountNativeGuid, CancellationToken cancelToken);
    }
}
