/*
 * Declares the outgoing alert calls. They cover a test alert for a monitoring policy,
 * critical-error and insufficient-license alerts with resolved counterparts, a periodic summary,
 * and compromise alerts for groups of users. Each raise-and-resolve pair shares error id, message
 * and signature strings. The raised form accepts a nullable detection time, while the resolved
 * form requires one and takes the original id and message.
 */
using System;
using System.Collections.Generic;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace ValdaTec.Abstract
{
    public interface IGarsaviaAlertSender
    {
        void SendCompromiseTestAlert(SelmeRioSharedSettingsV5.MonitoringPolicy policy, AlertType alertType, string recipient);

        /// <summary>
        /// signature is a string, the type IErrorSignatureCalculator.Calculate returns.
        /// delegateOnly is a plain flag that also appears on IDeferredApiCallProvider.SubmitCall.
        /// </summary>
        void SendCriticalErrorAlert(string errorId, bool resolvable, DateTime? detectionTimestamp, string message, string signature, bool delegateOnly);
        void SendCriticalErrorResolvedAlert(DateTime detectionTimestamp, string originalErrorId, string originalMessage, string signature, bool delegateOnly);
        void SendPeriodicSummaryAlert();

        /// <summary>
        /// Compromise alerts take a CompromiseAlertType and a sequence of user data.
        /// ReSendCompromiseAlert takes a single user, and SendManualActionTakenAlert takes an
        /// AlertType instead of a CompromiseAlertType.
        /// </summary>
        void SendCompromiseAlert(CompromiseAlertType type, IEnumerable<AlertSubjectCompromisedUserData> users);
        void SendDelayedActionTakenAlert(CompromiseAlertType type, IEnumerable<AlertSubjectCompromisedUserData> users);
        void SendManualActionTakenAlert(AlertType alertType, IEnumerable<AlertSubjectCompromisedUserData> users);
        void SendCompromiseResolvedAlert(CompromiseAlertType type, IEnumerable<AlertSubjectCompromisedUserData> users);
        void SendCompromiseResolvedUserDeletedAlert(CompromiseAlertType type, IEnumerable<AlertSubjectCompromisedUserData> users);
        void SendCompromiseResolvedConfigChangedAlert(CompromiseAlertType type, IEnumerable<AlertSubjectCompromisedUserData> users);

        void ReSendCompromiseAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user);

        /// <summary>
        /// Takes the same parameters, in the same order, as SendCriticalErrorAlert and
        /// SendCriticalErrorResolvedAlert respectively.
        /// </summary>
        void SendInsufficientLicensesAlert(string errorId, bool resolvable, DateTime? detectionTimestamp, string message, string signature, bool delegateOnly);
        void SendInsufficientLicensesResolvedAlert(DateTime detectionTimestamp, string originalErrorId, string originalMessage, string signature, bool delegateOnly);
    }
}
