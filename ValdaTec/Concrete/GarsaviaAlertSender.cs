using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Concrete
{
    /// <summary>
    /// Builds the alerts of the product and posts them to the alerts endpoint of the AD API (through the deferred API call queue,
    /// test alerts immediately). The API sends the emails to the administrators (and, when asked, to the affected users).
    /// </summary>
    public class GarsaviaAlertSender : IGarsaviaAlertSender
    {
        private readonly IGarsaviaApiClientWithRetry apiClient;
        private readonly IReadonlyCompositeSettingsProvider settingsProvider;
        private readonly IDateTimeProvider dateTimeProvider;
        private readonly ILoggerService loggerService;

        public GarsaviaAlertSender(IGarsaviaApiClientWithRetry apiClient, IReadonlyCompositeSettingsProvider settingsProvider,
            IDateTimeProvider dateTimeProvider, ILoggerService loggerService)
        {
            this.apiClient = apiClient;
            this.settingsProvider = settingsProvider;
            this.dateTimeProvider = dateTimeProvider;
            this.loggerService = loggerService;
        }

        public void SendCompromiseTestAlert(SelmeRioSharedSettingsV5.MonitoringPolicy policy, AlertType alertType, string recipient)
        {
            if (string.IsNullOrWhiteSpace(recipient)) throw new ArgumentException("A recipient is required for a test alert.", nameof(recipient));

            var monitoring = IsCredentialAlert(alertType) ? policy?.CredentialMonitoring : policy?.PasswordMonitoring;
            var now = dateTimeProvider.UtcNow;
            var request = CreateRequest(alertType, new[] { recipient });
            request.IsTest = true;
            request.Flags = AlertFlags.NotifyAdmins;
            request.Details.EffectivePolicyId = policy?.Id;
            request.Details.EffectivePolicyName = policy?.Name;
            request.Details.DetectionDate = now;
            if (monitoring != null)
            {
                request.Details.ResponseAction = GetRemediationActionId(monitoring.RemediationAction);
                request.Details.HoursDelayed = monitoring.RemediationDelay;
            }
            request.Details.Users = new[]
            {
                new AlertSubjectUserInfo
                {
                    Username = recipient,
                    UserEmail = recipient,
                    Timestamp = now,
                    DetectionDate = now
                }
            };

            loggerService.Info(LogEventCategory.API, LogEventFunctionalArea.HealthAlert, $"Sending {alertType} test alert to {recipient}");
            var response = apiClient.SendAlertNotificationImmediateOnly(request);
            if (!response.Success)
            {
                throw new Exception($"Unable to send the test alert: {response.Message}");
            }
        }

        public void SendCriticalErrorAlert(string errorId, bool resolvable, DateTime? detectionTimestamp, string message, string signature, bool delegateOnly)
        {
            SendErrorAlert(AlertType.CriticalError, errorId, resolvable, detectionTimestamp, message, signature, delegateOnly);
        }

        public void SendCriticalErrorResolvedAlert(DateTime detectionTimestamp, string originalErrorId, string originalMessage, string signature, bool delegateOnly)
        {
            SendErrorResolvedAlert(AlertType.CriticalErrorResolved, detectionTimestamp, originalErrorId, originalMessage, signature, delegateOnly);
        }

        public void SendInsufficientLicensesAlert(string errorId, bool resolvable, DateTime? detectionTimestamp, string message, string signature, bool delegateOnly)
        {
            SendErrorAlert(AlertType.InsufficientLicenses, errorId, resolvable, detectionTimestamp, message, signature, delegateOnly);
        }

        public void SendInsufficientLicensesResolvedAlert(DateTime detectionTimestamp, string originalErrorId, string originalMessage, string signature, bool delegateOnly)
        {
            SendErrorResolvedAlert(AlertType.InsufficientLicensesResolved, detectionTimestamp, originalErrorId, originalMessage, signature, delegateOnly);
        }

        public void SendPeriodicSummaryAlert()
        {
            var administration = settingsProvider.Load()?.SharedSettings?.Administration;
            var request = CreateRequest(AlertType.PeriodicSummary, administration?.AdministrativeNotificationEmailAddresses);
            request.Details.DetectionDate = dateTimeProvider.UtcNow;
            request.Details.Schedule = (int?)administration?.PeriodicSummaryEmail?.Schedule;
            request.Details.AdminTimezone = administration?.AdminNotificationLocalization?.WindowsTimezoneId;

            apiClient.SendAlertNotification(request, true);
        }

        public void SendCompromiseAlert(CompromiseAlertType type, IEnumerable<AlertSubjectCompromisedUserData> users)
        {
            SendUserAlerts(type == CompromiseAlertType.Credential ? AlertType.CredentialMonitoring : AlertType.PasswordMonitoring, users, true, false);
        }

        public void SendDelayedActionTakenAlert(CompromiseAlertType type, IEnumerable<AlertSubjectCompromisedUserData> users)
        {
            SendUserAlerts(type == CompromiseAlertType.Credential ? AlertType.CredentialMonitoringDelayedActionTaken : AlertType.PasswordMonitoringDelayedActionTaken, users, true, false);
        }

        public void SendManualActionTakenAlert(AlertType alertType, IEnumerable<AlertSubjectCompromisedUserData> users)
        {
            SendUserAlerts(alertType, users, true, true);
        }

        public void SendCompromiseResolvedAlert(CompromiseAlertType type, IEnumerable<AlertSubjectCompromisedUserData> users)
        {
            SendUserAlerts(type == CompromiseAlertType.Credential ? AlertType.CredentialMonitoringAlertResolved : AlertType.PasswordMonitoringAlertResolved, users, false, false);
        }

        public void SendCompromiseResolvedUserDeletedAlert(CompromiseAlertType type, IEnumerable<AlertSubjectCompromisedUserData> users)
        {
            SendUserAlerts(type == CompromiseAlertType.Credential ? AlertType.CredentialMonitoringAlertResolvedUserDeleted : AlertType.PasswordMonitoringAlertResolvedUserDeleted, users, false, false);
        }

        public void SendCompromiseResolvedConfigChangedAlert(CompromiseAlertType type, IEnumerable<AlertSubjectCompromisedUserData> users)
        {
            SendUserAlerts(type == CompromiseAlertType.Credential ? AlertType.CredentialMonitoringAlertResolvedConfigChanged : AlertType.PasswordMonitoringAlertResolvedConfigChanged, users, false, false);
        }

        public void ReSendCompromiseAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user)
        {
            SendUserAlerts(type == CompromiseAlertType.Credential ? AlertType.CredentialMonitoring : AlertType.PasswordMonitoring, new[] { user }, true, true);
        }


        private void SendErrorAlert(AlertType alertType, string errorId, bool resolvable, DateTime? detectionTimestamp, string message, string signature, bool delegateOnly)
        {
            var request = CreateRequest(alertType, null);
            request.ClientAlertId = errorId;
            request.Details.DetectionDate = detectionTimestamp ?? dateTimeProvider.UtcNow;
            request.Details.FailureMessage = message;
            request.Details.FailureSignature = signature;
            request.Details.Resolvable = resolvable;

            apiClient.SendAlertNotification(request, delegateOnly);
        }

        private void SendErrorResolvedAlert(AlertType alertType, DateTime detectionTimestamp, string originalErrorId, string originalMessage, string signature, bool delegateOnly)
        {
            var request = CreateRequest(alertType, null);
            request.Details.DetectionDate = detectionTimestamp;
            request.Details.FailureMessage = originalMessage;
            request.Details.FailureSignature = signature;
            request.Details.Resolvable = true;
            request.Details.ResolvedClientAlertId = originalErrorId;

            apiClient.SendAlertNotification(request, delegateOnly);
        }

        /// <summary>
        /// Sends one alert per policy / action / user-notification group of the users.
        /// </summary>
        private void SendUserAlerts(AlertType alertType, IEnumerable<AlertSubjectCompromisedUserData> users, bool includeRejectionReasons, bool includeManualRemediationDetails)
        {
            var subjects = (users ?? Enumerable.Empty<AlertSubjectCompromisedUserData>()).Where(u => u != null).ToArray();
            if (subjects.Length == 0) return;

            var groups = subjects.GroupBy(u => new { u.EffectivePolicyId, u.EffectivePolicyName, u.ActionTaken, u.DelayHours, u.NotifyAffectedUser });
            foreach (var group in groups)
            {
                var groupUsers = group.ToArray();
                var request = CreateRequest(alertType, null);
                request.Flags = group.Key.NotifyAffectedUser ? AlertFlags.NotifyAdmins | AlertFlags.NotifyUser : AlertFlags.NotifyAdmins;
                request.Details.EffectivePolicyId = group.Key.EffectivePolicyId;
                request.Details.EffectivePolicyName = group.Key.EffectivePolicyName;
                request.Details.ResponseAction = GetRemediationActionId(group.Key.ActionTaken);
                request.Details.HoursDelayed = group.Key.DelayHours;
                request.Details.DetectionDate = groupUsers.Min(u => u.DetectionDate);
                request.Details.PasswordChangeDate = groupUsers.Max(u => u.PasswordChangeDate);
                request.Details.AccountDeletionDate = groupUsers.Max(u => u.AccountDeletionDate);
                request.Details.Users = groupUsers.Select(u => u.ToAlertSubjectUserInfo(includeRejectionReasons, includeManualRemediationDetails)).ToArray();

                loggerService.Info(LogEventCategory.API, LogEventFunctionalArea.HealthAlert, $"Queueing {alertType} alert for {groupUsers.Length} user(s) of policy {group.Key.EffectivePolicyName}");
                apiClient.SendAlertNotification(request, false);
            }
        }

        private SendAlertRequest CreateRequest(AlertType alertType, IEnumerable<string> recipients)
        {
            var settings = settingsProvider.Load();
            var adminRecipients = recipients ?? settings?.SharedSettings?.Administration?.AdministrativeNotificationEmailAddresses ?? new string[0];

            return new SendAlertRequest
            {
                AlertType = alertType,
                Flags = AlertFlags.NotifyAdmins,
                Recipients = adminRecipients.Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                Details = new AlertDetails
                {
                    Domain = settingsProvider.CurrentDomainDnsName?.ToUpper()
                }
            };
        }

        private static bool IsCredentialAlert(AlertType alertType)
        {
            switch (alertType)
            {
                case AlertType.CredentialMonitoring:
                case AlertType.CredentialMonitoringDelayedActionTaken:
                case AlertType.CredentialMonitoringManualActionTaken:
                case AlertType.CredentialMonitoringAlertResolved:
                case AlertType.CredentialMonitoringAlertResolvedUserDeleted:
                case AlertType.CredentialMonitoringAlertResolvedConfigChanged:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Remediation action as numbered by the API (1 = force password change, 2 = disable account, 3 = notify only).
        /// </summary>
        private static int GetRemediationActionId(RemediationActionType actionType)
        {
            switch (actionType)
            {
                case RemediationActionType.ForcePasswordChangeOnLogin:
                case RemediationActionType.ForcePasswordChangeOnLoginDelayed:
                    return 1;
                case RemediationActionType.DisableAccount:
                case RemediationActionType.DisableAccountDelayed:
                    return 2;
                default:
                    return 3;
            }
        }
    }
}
