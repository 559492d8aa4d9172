/*
 * Data carriers for a password alert and the users it concerns. AlertSubjectCompromisedUserData
 * holds a full per-user record, including policy, dates and remediation. It projects a trimmed
 * AlertSubjectUserInfo for use in AlertDetails.Users. Constructors start collections empty, so a
 * new object has zero users or reasons rather than null.
 */
using System;
using System.Collections.Generic;
using ValdaTec.Models.PolicyEnforcement;

namespace ValdaTec.Models.GarsaviaApi
{
    public class AlertDetails
    {
        public AlertDetails()
        {
            // A new alert lists zero users, so consumers can enumerate Users without a null check.
            Users = new AlertSubjectUserInfo[0];
        }

        public string Domain { get; set; }
        public AlertSubjectUserInfo[] Users { get; set; }
        public DateTime DetectionDate { get; set; }
        public int HoursDelayed { get; set; }
        public int ResponseAction { get; set; }

        public DateTime PasswordChangeDate { get; set; }
        public DateTime AccountDeletionDate { get; set; }

        public string EffectivePolicyName { get; set; }
        public string EffectivePolicyId { get; set; }
        public string FailureMessage { get; set; }
        public string FailureSignature { get; set; }
        public int? Schedule { get; set; }
        public string AdminTimezone { get; set; }
        public bool Resolvable { get; set; }
        public string ResolvedClientAlertId { get; set; }
    }

    public class AlertSubjectUserInfo
    {
        public AlertSubjectUserInfo()
        {
            RejectionReasons = new Dictionary<PasswordRejectionReason, MatchAttributesBase>();
        }

        public string Username { get; set; }
        public string UserEmail { get; set; }
        public DateTime Timestamp { get; set; }
        public DateTime DetectionDate { get; set; }
        public string CompromiseClientAlertId { get; set; }
        public string ManuallyRequestedBy { get; set; }
        public string ManualActionId { get; set; }
        /// <summary>
        /// May be null when this object was produced by ToAlertSubjectUserInfo with
        /// includeRejectionReasons false.
        /// </summary>
        public IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> RejectionReasons { get; set; }
        public bool IsAdministrativeReset { get; set; }
    }

    public class AlertSubjectCompromisedUserData
    {
        public AlertSubjectCompromisedUserData()
        {
            RejectionReasons = new Dictionary<PasswordRejectionReason, MatchAttributesBase>();
        }

        public string EffectivePolicyName { get; set; }
        public string EffectivePolicyId { get; set; }
        public string Username { get; set; }
        public string UserEmail { get; set; }
        public DateTime Timestamp { get; set; }
        public DateTime DetectionDate { get; set; }
        public DateTime PasswordChangeDate { get; set; }
        public DateTime AccountDeletionDate { get; set; }
        public RemediationActionType ActionTaken { get; set; }
        public int DelayHours { get; set; }
        public bool NotifyAffectedUser { get; set; }
        public string ManuallyRequestedBy { get; set; }
        public string ManualActionId { get; set; }
        public string NativeGuid { get; set; }
        public string CompromiseClientAlertId { get; set; }

        /// <summary>
        /// Read-only view of reasons keyed by rejection reason. Each reason maps to its match
        /// attributes.
        /// </summary>
        public IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> RejectionReasons { get; set; }
        public bool IsAdministrativeReset { get; set; }

        /// <summary>
        /// Copies the identity, timestamps, alert id and reset flag. Policy, deletion and change
        /// dates, action, delay, notify flag and NativeGuid are not copied. The two flags null out
        /// rejection reasons or manual remediation details. When RejectionReasons is included, the
        /// same dictionary instance is shared, not copied.
        /// </summary>
        public AlertSubjectUserInfo ToAlertSubjectUserInfo(bool includeRejectionReasons, bool includeManualRemediationDeets)
        {
            return new AlertSubjectUserInfo
            {
                Username = Username,
                UserEmail = UserEmail,
                Timestamp = Timestamp,
                DetectionDate = DetectionDate,
                RejectionReasons = includeRejectionReasons ? RejectionReasons : null,
                IsAdministrativeReset = IsAdministrativeReset,
                CompromiseClientAlertId = CompromiseClientAlertId,
                ManualActionId = includeManualRemediationDeets ? ManualActionId : null,
                ManuallyRequestedBy = includeManualRemediationDeets ? ManuallyRequestedBy : null
            };
        }
    }
}
