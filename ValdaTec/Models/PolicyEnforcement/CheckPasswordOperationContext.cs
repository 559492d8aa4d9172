using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.Events;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Models.PolicyEnforcement
{
    public class CheckPasswordOperationContext
    {
        /// <summary>This event gets fired once for every detection method whose checks have all completed</summary>
        public event EventHandler<CheckPasswordItemCompletedEventArgs> CheckPasswordItemCompleted;
        public List<Task<CheckPasswordResult>> Tasks { get; } = new List<Task<CheckPasswordResult>>();

        /// <summary>Task list for awaiting local dictionary checks that don't return a CheckAPI result</summary>
        public List<Task> AwaitableTasks { get; } = new List<Task>();

        /// <summary>Dictionary containing number of checks that are running in parallel for each detection method</summary>
        private Dictionary<CompromiseDetectionMethod, RunningCheckTrackingData> RunningCheckCountByDetectionMethod { get; } = new Dictionary<CompromiseDetectionMethod, RunningCheckTrackingData>();

        #region Context
        public CheckPasswordOperationContext(SelmeRioCompositeSettings settings, SelmeRioSharedSettingsV5.MonitoringPolicy policy, ActiveDirectoryUserCredentials user, string oldPassword, bool isSetOperation, bool isCmpCheck)
        {
            CompositeSettings = settings;
            Policy = policy;
            User = user;
            OldPassword = oldPassword;
            IsSetOperation = isSetOperation;
            IsCmpCheck = isCmpCheck;
        }

        public event EventHandler<CheckPasswordOperationNotificationEventArgs> Notification;

        public SelmeRioCompositeSettings CompositeSettings { get; set; }
        public SelmeRioSharedSettingsV5.MonitoringPolicy Policy { get; set; }
        public ActiveDirectoryUserCredentials User { get; set; }
        public string OldPassword { get; set; }
        public bool IsSetOperation { get; set; }
        public bool IsCmpCheck { get; set; }

        /// <summary>
        /// True once all checks have started.
        /// Used to trigger the CheckPasswordItemCompleted for methods whose checks completed before that point.
        /// </summary>
        private bool AllCheckStarted { get; set; }

        public IPasswordCheckNotifier Notifier { get; private set; }
        #endregion Context

        /// <summary>Notify that a check will start with a given method, making sure no CheckPasswordResult are added in the meantime.</summary>
        public void NotifyCheckStarted(CompromiseDetectionMethod detectionMethod)
        {
            lock (RunningCheckCountByDetectionMethod)
            {
                if (RunningCheckCountByDetectionMethod.TryGetValue(detectionMethod, out var data))
                {
                    data.CheckCount++;
                }
                else
                {
                    RunningCheckCountByDetectionMethod.Add(detectionMethod, new RunningCheckTrackingData());
                }
            }
        }

        /// <summary>Notify that all checks are started, making sure no CheckPasswordResult are added in the meantime.</summary>
        public void NotifyAllChecksStarted()
        {
            lock (RunningCheckCountByDetectionMethod)
            {
                AllCheckStarted = true;

                foreach (var kvData in RunningCheckCountByDetectionMethod)
                {
                    if (kvData.Value.CheckCount == kvData.Value.CheckResults.Count)
                    {
                        CheckPasswordItemCompleted?.Invoke(this, new CheckPasswordItemCompletedEventArgs(kvData.Key, kvData.Value.CheckResults));
                    }
                }
            }
        }

        /// <summary>Notify that a check have completed with a given method and got a given result,
        /// making sure no CheckPasswordResult are added by other tasks in the meantime.</summary>
        public void NotifyCheckCompleted(CompromiseDetectionMethod detectionMethod, CheckPasswordResult result)
        {
            lock (RunningCheckCountByDetectionMethod)
            {
                if (RunningCheckCountByDetectionMethod.ContainsKey(detectionMethod))
                {
                    var data = RunningCheckCountByDetectionMethod[detectionMethod];

                    data.CheckResults.Add(result);

                    if (data.CheckCount == data.CheckResults.Count && AllCheckStarted)
                    {
                        CheckPasswordItemCompleted?.Invoke(this, new CheckPasswordItemCompletedEventArgs(detectionMethod, data.CheckResults));
                    }
                }
            }
        }

        /// <summary>Initialize a password operation performed by a password enforcement engine</summary>
        public void InitContext(IPasswordCheckNotifier notifier)
        {
            Notifier = notifier;
            Notifier.Notification += OnNotification;
        }

        /// <summary>De-initialize the Password Enforcement Engine</summary>
        public void DeinitContext()
        {
            Notifier.Notification -= OnNotification;
            Notifier = null;
        }

        private void OnNotification(object sender, CheckPasswordOperationNotificationEventArgs args)
        {
            // pass-through password check notifications from the notifier
            Notification?.Invoke(sender, args);
        }

        private class RunningCheckTrackingData
        {
            public int CheckCount { get; set; } = 1;
            public List<CheckPasswordResult> CheckResults { get; } = new List<CheckPasswordResult>();
        }
    }
}
