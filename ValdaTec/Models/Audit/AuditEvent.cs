/*
 * Base audit event model holding a kind, a log category, a functional area, a message and an
 * untyped details object, plus a subclass for compromised-password handling. ToString gives the
 * message or falls back to the kind name. The virtual ToString(bool) lets subclasses supply an
 * alternate rendering and defaults to the same text. CompromiseAuditEvent always passes an empty
 * message, so its text form is the event kind name. It adds the user, detection, match and
 * remediation data, and a map of rejection reasons that is never null after construction.
 */
using System.Collections.Generic;
using System.Web.ModelBinding;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.PolicyEnforcement;


namespace ValdaTec.Models.Audit
{
    public class AuditEvent
    {
        public AuditEvent(AuditEventKind eventKind, LogEventCategory category, LogEventFunctionalArea area, string message, object details = null)
        {
            EventKind = eventKind;
            Category = category;
            Area = area;
            Message = message;
            Details = details;
        }

        /// <summary>
        /// Shortcut for events with no specific grouping: category and area both become General and
        /// Details stays null.
        /// </summary>
        public AuditEvent(AuditEventKind eventKind, string message)
            : this(eventKind, LogEventCategory.General, LogEventFunctionalArea.General, message)
        {
        }

        public AuditEventKind           EventKind                                   { get; set; }
        public LogEventCategory         Category                                    { get; set; }
        public LogEventFunctionalArea   Area                                        { get; set; }
        public object                   Details                                     { get; set; }
        public string                   Message                                     { get; set; }

        public override string ToString()
        {
            // Empty or whitespace-only messages count as absent, e.g. a Message of " " makes this
            // return the enum name of EventKind.
            if (!string.IsNullOrWhiteSpace(Message))
            {
                return Message;
            }

            return EventKind.ToString();
        }

        /// <summary>
        /// Subclasses override this to return another format when otherFormat is true; here both
        /// values give the same text.
        /// </summary>
        public virtual string ToString(bool otherFormat) => ToString();
    }

    public class CompromiseAuditEvent : AuditEvent
    {
        public CompromiseAuditEvent(AuditEventKind eventKind, LogEventCategory category, LogEventFunctionalArea area, string user, RemediationActionType actionTaken,
            System.DateTime detectionTimestamp, int actionDelayHours, CompromiseDetectionMethod detectionMethod, 
            PasswordCheckMatchType[] matchTypes, IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> rejectionReasons) : base(eventKind, category, area, string.Empty)
        {
            User = user;
            DetectionTimestamp = detectionTimestamp;
            DetectionMethod = detectionMethod;
            MatchTypes = matchTypes;
            ActionTaken = actionTaken;
            ActionDelayHours = actionDelayHours;
            // A null map is swapped for an empty dictionary, so readers of RejectionReasons can
            // enumerate it without a null check.
            RejectionReasons = rejectionReasons
                ?? new Dictionary<PasswordRejectionReason, MatchAttributesBase>();
        }

        /// <summary>
        /// Convenience constructor that fixes the category to CompromiseHandling and the area to
        /// Monitoring, and passes no rejection reasons, which leaves an empty map.
        /// </summary>
        public CompromiseAuditEvent(AuditEventKind eventKind, string user, RemediationActionType actionTaken, System.DateTime detectionTimestamp,
            int actionDelayHours, CompromiseDetectionMethod detectionMethod, PasswordCheckMatchType[] matchTypes)
            : this(eventKind, LogEventCategory.CompromiseHandling, LogEventFunctionalArea.Monitoring, user, actionTaken, detectionTimestamp,
                actionDelayHours, detectionMethod, matchTypes, null)
        {
        }

        public string                               User                            { get; set; } // Domain\User
        public System.DateTime                      DetectionTimestamp              { get; set; } // UTC time of detection
        public CompromiseDetectionMethod            DetectionMethod                 { get; set; } // Runtime or Monitoring
        public PasswordCheckMatchType[]             MatchTypes                      { get; set; } // Why was the password deemed compromised or not allowed
        public RemediationActionType                ActionTaken                     { get; set; } // How is the account protected - forced pwd change on login, or in x hours, etc.
        public int                                  ActionDelayHours                { get; set; } // how long in hours before the action will be taken (0) immediately
        public IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> RejectionReasons { get; set; }
    }
    
}
