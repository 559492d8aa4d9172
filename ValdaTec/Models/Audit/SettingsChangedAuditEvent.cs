/*
 * Audit event for a settings change that stores the acting user and passes a diff object as
 * Details. The message is null, so the plain form is the kind name. The alternate form is compact
 * JSON of the whole event, leaving out null-valued properties.
 */
using Newtonsoft.Json;

namespace ValdaTec.Models.Audit
{
    public class SettingsChangedAuditEvent : AuditEvent
    {
        public SettingsChangedAuditEvent(LogEventCategory category, LogEventFunctionalArea area, string user, object diff, AuditEventKind eventKind = AuditEventKind.SettingsChanged) : base(eventKind, category, area, null, diff)
        {
            User = user;
        }


        public string User { get; }

        public override string ToString(bool otherFormat)
        {
            if (otherFormat)
                return JsonConvert.SerializeObject(this, new JsonSerializerSettings { Formatting = Formatting.None, NullValueHandling = NullValueHandling.Ignore });

            return base.ToString();
        }
    }
}
