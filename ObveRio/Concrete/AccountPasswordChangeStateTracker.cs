/*
 * Records the latest password change state for each account and lets a caller block until that
 * state leaves Pending. One thread calls UpdateState while another polls WaitForStateUpdate for
 * the same account key, and both touch the shared dictionary only under syncObj. Account keys
 * match case-insensitively. A wait ends with the stored state, with NoChange, or with an exception
 * once the poll limit is reached.
 */
using ObveRio.Abstract;
using ObveRio.Models;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Models;
using System;
using System.Collections.Generic;
using System.Threading;

namespace ObveRio.Concrete
{
    public class AccountPasswordChangeStateTracker : IAccountPasswordChangeStateTracker
    {
        /// <summary>
        /// Keyed by account native GUID; each entry holds the last state reported and the
        /// isSetOperation flag that came with it.
        /// </summary>
        private readonly Dictionary<string, (AccountPasswordChangeState State, bool IsSetOperation)> states;
        private readonly ILoggerService logger;
        private readonly object syncObj = new object();

        /// <summary>
        /// Pause between polls. With 180 polls the longest wait is about 180 times this value, so
        /// the default gives roughly three minutes before the timeout exception.
        /// </summary>
        public TimeSpan WaitForStateUpdateDelay { get; set; } = TimeSpan.FromSeconds(1);

        public AccountPasswordChangeStateTracker(ILoggerService logger)
        {
            this.logger = logger;
            states = new Dictionary<string, (AccountPasswordChangeState, bool)>(StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Inserts or overwrites, so the last call for a key wins and a waiting caller sees only
        /// that value.
        /// </summary>
        public void UpdateState(string accountNativeGuid, AccountPasswordChangeState newState, bool isSetOperation)
        {
            lock (syncObj)
            {
                if (!states.ContainsKey(accountNativeGuid))
                {
                    states.Add(accountNativeGuid, (newState, isSetOperation));
                    return;
                }
                states[accountNativeGuid] = (newState, isSetOperation);
            }
        }

        public (AccountPasswordChangeState NewState, bool IsSetOperation) WaitForStateUpdate(string accountNativeGuid, CancellationToken cancelToken)
        {
            // 180 attempts, WaitForStateUpdateDelay (1 second by default) apart
            for (int i = 1; i <= 180; i++)
            {
                (AccountPasswordChangeState, bool) stateData;

                // Only the lookup is locked; the delay below runs outside the lock so UpdateState
                // can record a new state in the meantime.
                lock (syncObj)
                {
                    // A missing entry is treated as no change rather than as pending, so the
                    // caller returns at once instead of waiting out the polls.
                    if (!states.TryGetValue(accountNativeGuid, out stateData))
                    {
                        logger.Warn(LogEventCategory.Service, LogEventFunctionalArea.AccountStatusSync, $"Expected password change state for account {accountNativeGuid} to be PENDING, but no state was found.");
                        return (AccountPasswordChangeState.NoChange, false);
                    }
                }

                // If state hasRESOLVED, we got back to our account. If it's NO_CHANGE, we went back and there was no change. 
                // Otherwise, wait the configured delay and check again.
                if (stateData.Item1 == AccountPasswordChangeState.Pending)
                {
                    // When TryWaitForCancel returns true, polling stops early and reports NoChange
                    // rather than a stored state.
                    if (Utilities.TryWaitForCancel(cancelToken, WaitForStateUpdateDelay))
                    {
                        return (AccountPasswordChangeState.NoChange, false);
                    }
                }
                else
                {
                    return stateData;
                }
            }

            // Throw an exception for "too long".
            throw new ApplicationException("Timeout waiting for internal password filter operation to complete after filter DLL failed open.");
        }
    }
}
