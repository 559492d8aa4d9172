using System;
using System.Collections.Generic;
using System.Linq;
using ObveRio.Abstract;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.Audit;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.PolicyEnforcement;

namespace ObveRio.Concrete
{
	public class CompromiseRemediationProvider : ICompromiseRemediationProvider
    {
        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly ILoggerService loggerService;
        private readonly IDateTimeProvider dateTimeProvider;
        private readonly IGarsaviaAlertQueue alertQueue;
        private readonly IRemediationProvider remediationProvider;

		public CompromiseRemediationProvider(ICompositeSettingsProvider settingsProvider,
            ILoggerService loggerService, IDateTimeProvider dateTimeProvider, IGarsaviaAlertQueue alertQueue,
			IRemediationProvider remediationProvider)
		{
			this.settingsProvider = settingsProvider;
			this.loggerService = loggerService;
			this.dateTimeProvider = dateTimeProvider;
			this.alertQueue = alertQueue;
			this.remediationProvider = remediationProvider;
		}

		public void HandleCompromise(string userNativeGuid, string compromisedAccountName, string compromisedAccountEmail, CompromiseDetectionMethod detectionMethod, PasswordCheckMatchType[] matchTypes,
			IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> rejectionReasons, string policyId)
		{
			var settings = settingsProvider.Load(true);
			var monitorPolicy = settings.SharedSettings.EnabledMonitoringPolicies.SingleOrDefault(x => string.Equals(x.Id, policyId, StringComparison.CurrentCultureIgnoreCase));

			if (monitorPolicy == null)
			{
				loggerService.Audit(new AuditEvent(AuditEventKind.General, compromisedAccountName, $"[HandleCompromise] Monitored policy was not found with id: [{policyId}]"));
				return;
			}

			var alertType = detectionMethod == CompromiseDetectionMethod.CheckCredentials ? CompromiseAlertType.CredentialsException : CompromiseAlertType.Password;
			var remediationAction = detectionMethod == CompromiseDetectionMethod.CheckCredentials ? monitorPolicy.CredentialMonitoring.RemediationAction : monitorPolicy.PasswordMonitoring.RemediationAction;
			var delayHours = detectionMethod == CompromiseDetectionMethod.CheckCredentials ? monitorPolicy.CredentialMonitoring.RemediationDelay : monitorPolicy.PasswordMonitoring.RemediationDelay;
            var notifyAccountUser = detectionMethod == CompromiseDetectionMethod.CheckCredentials ? monitorPolicy.CredentialMonitoring.NotifyAccountUser : monitorPolicy.PasswordMonitoring.NotifyAccountUser;
			var detectionTime = dateTimeProvider.Now;
			var remediationMade = false;
			var auditType = AuditEventKind.General;

            switch (remediationAction)
			{
				case RemediationActionType.ForcePasswordChangeNow:
                    if (remediationProvider.CreateCompromiseTrackingRecordImmediateForcePasswordChange(compromisedAccountName, compromisedAccountEmail, notifyAccountUser, alertType, monitorPolicy.Id, monitorPolicy.Name))
					{
						remediationMade = true;
						delayHours = 0;
						auditType = AuditEventKind.CompromiseDetected;
					}
					break;
				
				case RemediationActionType.DisableImmediately:
					if (remediationProvider.CreateCompromiseTrackingRecordImmediateDisableAccount(compromisedAccountName, compromisedAccountEmail, notifyAccountUser, alertType, monitorPolicy.Id, monitorPolicy.Name))
					{
					    remediationMade = true;
					    delayHours = 0;
					    auditType = AuditEventKind.CompromiseDetected;
                    }
					break;
				
				case RemediationActionType.DisableAfterDelay:
				case RemediationActionType.ForcePasswordChangeAfterDelay:
                    if (remediationProvider.CreateCompromiseTrackingRecordDelayed(compromisedAccountName, compromisedAccountEmail, remediationAction, delayHours,
                        notifyAccountUser, alertType, monitorPolicy.Id, monitorPolicy.Name))
					{
					    remediationMade = true;
					    auditType = AuditEventKind.CompromiseDetectedWithRemediationDelay;
					}
					break;

                case RemediationActionType.NotifyOnly:
                    if (remediationProvider.CreateCompromiseTrackingRecordNotifyOnly(compromisedAccountName, compromisedAccountEmail, notifyAccountUser, alertType, monitorPolicy.Id, monitorPolicy.Name))
                    {
                        remediationMade = true;
                        delayHours = 0;
                        auditType = AuditEventKind.CompromiseDetected;
                    }

					break;
				default:
					break;
            }

            if (remediationMade)
			{
				loggerService.Audit(new CompromiseAuditEvent(auditType, compromisedAccountName, remediationAction, detectionTime, delayHours, detectionMethod, matchTypes));

				var alertSubject = new AlertSubjectCompromisedUserData
                {
                    Username = compromisedAccountName,
                    UserEmail = compromisedAccountEmail,
                    Timestamp = detectionTime,
                    DetectionDate = detectionTime,
                    EffectivePolicyId = monitorPolicy.Id,
                    EffectivePolicyName = monitorPolicy.Name,
                    NotifyAffectedUser = notifyAccountUser,
                    ActionTaken = remediationAction,
                    DelayHours = delayHours,
                    RejectionReasons = rejectionReasons,
                    NativeGuid = userNativeGuid
                };

                alertQueue.EnqueueCompromiseAlert(alertType, alertSubject);
			}
		}
    }
}
