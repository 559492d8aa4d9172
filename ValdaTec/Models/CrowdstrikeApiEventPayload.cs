/*
 * Carries one event as string key-value pairs in a public field named event.
 */
using System.Collections.Generic;

namespace ValdaTec.Models
{
    public class CrowdstrikeApiEventPayload
    {
        public Dictionary<string, string> @event;
    }
}
