/*
 * Audit event for an LDAP access problem. It records which AdAccessSource activity was involved
 * and keeps the skipped objects as the event's Details: each one is a string key with a list of
 * strings. Its alternate text form lists these objects one per line beneath the message.
 */
using ValdaTec.Models.ActiveDirectory;

using System.Collections.Generic;
using System.Text;

namespace ValdaTec.Models.Audit
{
    public class AdAccessIssueAuditEvent : AuditEvent
    {
        public AdAccessIssueAuditEvent(AdAccessSource activity, IEnumerable<KeyValuePair<string, IEnumerable<string>>> skippedObjects, string message, AuditEventKind eventKind = AuditEventKind.AdAccessIssueDetected) : base(eventKind, LogEventCategory.LDAP, LogEventFunctionalArea.General, message, skippedObjects)
        {
            Activity = activity;
        }

        public AdAccessSource Activity { get; }

        public override string ToString(bool otherFormat) => otherFormat ? PlainTextFormatString() : base.ToString();

        private string PlainTextFormatString()
        {
            // Details has a public setter, so this cast can yield null; the plain message or event
            // kind is then returned instead.
            var details = Details as IEnumerable<KeyValuePair<string, IEnumerable<string>>>;
            if (details != null)
            {
                var sb = new StringBuilder();
                sb.AppendLine(Message);
                foreach (var line in details)
                {
                    // One line per entry: the key, two tabs, then the values joined by commas,
                    // e.g. key "k" with values "a","b" gives "k\t\ta,b".
                    sb.AppendLine(line.Key + "\t\t" + string.Join(",", line.Value));
                }

                return sb.ToString();
            }

            return base.ToString();
        }
    }
}
