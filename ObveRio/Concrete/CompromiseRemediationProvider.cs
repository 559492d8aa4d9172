/*
 * Turns a detected account compromise into a tracking record, an audit event and a queued alert,
 * using the credential or password monitoring settings of the matching enabled policy.
 * HandleCompromise picks the remediation action, delay and notify flag by detection method. It
 * asks IRemediationProvider to create the matching tracking record, and audits and enqueues only
 * when that call returns true. HandleCompromiseDelayed and HandleCompromiseWithManualRemediation
 * act later on a stored CompromiseTrackingItem. Both go through ApplyRemediationAction, stop when
 * it returns false, then audit and enqueue an alert built by CreateAlertSubject. The methods share
 * only the injected services and keep no mutable state between calls.
 */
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
using ValdaTec.Models.DataStorage.ActiveDirectory;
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
			// SingleOrDefault returns null when no enabled policy has this id, compared
			// case-insensitively. It throws if two enabled policies match it, for example "P1" and
			// "p1".
			var monitorPolicy = settings.SharedSettings.EnabledMonitoringPolicies.SingleOrDefault(x => string.Equals(x.Id, policyId, StringComparison.CurrentCultureIgnoreCase));

			// For an unknown policy only a general audit entry is written. No tracking record is
			// created and no alert is queued.
			if (monitorPolicy == null)
			{
				loggerService.Audit(new AuditEvent(AuditEventKind.General, compromisedAccountName + $" [HandleCompromise] Monitored policy was not found with id: [{policyId}]"));
				return;
			}

			// Only GarsaviaCredentialsApi selects the credential monitoring settings and the
			// Credential alert type. Every other detection method uses the password monitoring
			// settings, and the next three lines follow the same rule.
			var alertType = detectionMethod == CompromiseDetectionMethod.GarsaviaCredentialsApi ? CompromiseAlertType.Credential : CompromiseAlertType.Password;
			var remediationAction = detectionMethod == CompromiseDetectionMethod.GarsaviaCredentialsApi ? monitorPolicy.CredentialMonitoring.RemediationAction : monitorPolicy.PasswordMonitoring.RemediationAction;
			var delayHours = detectionMethod == CompromiseDetectionMethod.GarsaviaCredentialsApi ? monitorPolicy.CredentialMonitoring.RemediationDelay : monitorPolicy.PasswordMonitoring.RemediationDelay;
            var notifyAccountUser = detectionMethod == CompromiseDetectionMethod.GarsaviaCredentialsApi ? monitorPolicy.CredentialMonitoring.NotifyAccountUser : monitorPolicy.PasswordMonitoring.NotifyAccountUser;
			// The time is read once, so the audit event and both alert dates carry the same
			// instant.
			var detectionTime = dateTimeProvider.Now;
			// This stays false when the action hits the default branch or the provider returns
			// false, and then nothing is audited or queued.
			var remediationMade = false;
			var auditType = AuditEventKind.General;

            switch (remediationAction)
			{
				case RemediationActionType.ForcePasswordChangeOnLogin:
                    if (remediationProvider.CreateCompromiseTrackingRecordImmediateForcePasswordChange(compromisedAccountName, compromisedAccountEmail, notifyAccountUser, alertType, monitorPolicy.Id, monitorPolicy.Name, rejectionReasons))
					{
						remediationMade = true;
						// Immediate actions report zero delay in the audit and the alert, whatever
						// the policy configures. For example, a configured 24 hours is reported as
						// 0.
						delayHours = 0;
						auditType = AuditEventKind.CompromiseDetected;
					}
					break;
				
				case RemediationActionType.DisableAccount:
					if (remediationProvider.CreateCompromiseTrackingRecordImmediateDisableAccount(compromisedAccountName, compromisedAccountEmail, notifyAccountUser, alertType, monitorPolicy.Id, monitorPolicy.Name, rejectionReasons))
					{
					    remediationMade = true;
					    delayHours = 0;
					    auditType = AuditEventKind.CompromiseDetected;
                    }
					break;
				
				// Both delayed actions go through one call. The action itself is passed so the
				// record knows what to apply later. The configured delay is kept, and the audit
				// kind marks the delay.
				case RemediationActionType.DisableAccountDelayed:
				case RemediationActionType.ForcePasswordChangeOnLoginDelayed:
                    if (remediationProvider.CreateCompromiseTrackingRecordDelayed(compromisedAccountName, compromisedAccountEmail, remediationAction, delayHours,
                        notifyAccountUser, alertType, monitorPolicy.Id, monitorPolicy.Name, rejectionReasons))
					{
					    remediationMade = true;
					    auditType = AuditEventKind.CompromiseDetectedWithRemediationDelay;
					}
					break;

                // Notify-only still counts as a remediation made, so the audit entry and the alert
                // are produced like the immediate actions.
                case RemediationActionType.NotifyOnly:
                    if (remediationProvider.CreateCompromiseTrackingRecordNotifyOnly(compromisedAccountName, compromisedAccountEmail, notifyAccountUser, alertType, monitorPolicy.Id, monitorPolicy.Name, rejectionReasons))
                    {
                        remediationMade = true;
                        delayHours = 0;
                        auditType = AuditEventKind.CompromiseDetected;
                    }

					break;
				// Any other action value creates no record, so the method ends without audit or
				// alert.
				default:
					break;
            }

            if (remediationMade)
			{
				loggerService.Audit(new CompromiseAuditEvent(auditType, compromisedAccountName, remediationAction, detectionTime, delayHours, detectionMethod, matchTypes));

				// Here Timestamp and DetectionDate are the same instant. CreateAlertSubject
				// instead stamps Timestamp with the processing time.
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

        /// <summary>
        /// Applies a delayed remediation whose delay has passed and queues the "action taken" alert.
        /// </summary>
        public void HandleCompromiseDelayed(CompromiseTrackingItem item)
        {
            // False means a warning has already been logged. No audit entry or alert follows.
            if (!ApplyRemediationAction(item))
                return;

            // The stored detection time and delay are reported. The detection method is None and
            // the match list is empty, because this path receives only the tracking item.
            loggerService.Audit(new CompromiseAuditEvent(AuditEventKind.CompromiseDetected, item.AccountName, item.ActionTaken,
                item.CompromiseDetectedAt, item.DelayHours, CompromiseDetectionMethod.None, new PasswordCheckMatchType[0]));

            alertQueue.EnqueueDelayedActionTakenAlert(item.CompromiseType, CreateAlertSubject(item, null, null));
        }

        /// <summary>
        /// Applies the remediation an administrator requested for a compromised account (the override has already been
        /// applied to <paramref name="item"/>) and queues the "manual action taken" alert.
        /// </summary>
        public void HandleCompromiseWithManualRemediation(CompromiseTrackingItem item, string requestedBy, string manualActionId)
        {
            if (!ApplyRemediationAction(item))
                return;

            // The audit reports a delay of 0 for a manual action. The alert subject still carries
            // item.DelayHours through CreateAlertSubject.
            loggerService.Audit(new CompromiseAuditEvent(AuditEventKind.CompromiseDetected, item.AccountName, item.ActionTaken,
                item.CompromiseDetectedAt, 0, CompromiseDetectionMethod.None, new PasswordCheckMatchType[0]));

            alertQueue.EnqueueCompromiseManualActionTakenAlert(item.CompromiseType, CreateAlertSubject(item, requestedBy, manualActionId));
        }

        /// <summary>
        /// Immediate and delayed variants map to the same directory operation, so one switch serves
        /// both callers. Any other action, such as notify-only, touches nothing and counts as
        /// applied.
        /// </summary>
        private bool ApplyRemediationAction(CompromiseTrackingItem item)
        {
            bool applied;
            switch (item.ActionTaken)
            {
                case RemediationActionType.DisableAccount:
                case RemediationActionType.DisableAccountDelayed:
                    applied = remediationProvider.DisableUserAccount(item.AccountName);
                    break;

                case RemediationActionType.ForcePasswordChangeOnLogin:
                case RemediationActionType.ForcePasswordChangeOnLoginDelayed:
                    applied = remediationProvider.ForcePasswordChangeOnUserAccount(item.AccountName);
                    break;

                default:
                    applied = true;
                    break;
            }

            // A failed action is logged as a warning and returned as false, and both callers then
            // skip the audit and the alert.
            if (!applied)
            {
                loggerService.Warn(LogEventCategory.CompromiseHandling, LogEventFunctionalArea.Monitoring,
                    $"Remediation action {item.ActionTaken} could not be applied to the compromised account {item.AccountName}.");
            }

            return applied;
        }

        /// <summary>
        /// requestedBy and manualActionId are null on the delayed path and set only for a manual
        /// override.
        /// </summary>
        private AlertSubjectCompromisedUserData CreateAlertSubject(CompromiseTrackingItem item, string requestedBy, string manualActionId)
        {
            // Timestamp is the time of this action, while DetectionDate keeps the original
            // detection time from the item.
            var now = dateTimeProvider.Now;
            return new AlertSubjectCompromisedUserData
            {
                Username = item.AccountName,
                UserEmail = item.AccountEmail,
                Timestamp = now,
                DetectionDate = item.CompromiseDetectedAt,
                EffectivePolicyId = item.EffectivePolicyId,
                EffectivePolicyName = item.EffectivePolicyName,
                NotifyAffectedUser = item.NotifyAffectedUser,
                ActionTaken = item.ActionTaken,
                DelayHours = item.DelayHours,
                RejectionReasons = item.RejectionReasons,
                ManuallyRequestedBy = requestedBy,
                ManualActionId = manualActionId,
                NativeGuid = item.AccountGuid,
                CompromiseClientAlertId = item.CompromiseClientAlertId
            };
        }
    }
}
