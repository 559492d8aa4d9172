/*
 * Records an automation event's kind and thread id, with a fresh random EventId for each instance.
 */
using System;

namespace ValdaTec.Models.Logging.Automation
{
	public class AutomationEvent
	{
		public AutomationEvent(AutomationEventKind kind, int threadId, object details = null)
		{
			Kind = kind;
			ThreadId = threadId;
			EventId = Guid.NewGuid();

			// A null details argument becomes an empty anonymous object.
			Details = details ?? new { };
		}

		public AutomationEventKind Kind { get; set; }
		public int ThreadId { get; set; }

		public Guid EventId { get; set; }

		public object Details { get; set; }
	}
}
