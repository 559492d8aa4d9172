/*
 * A Serilog sink that renders each event to a string and raises one of three static events, chosen
 * by the marker property the event carries.
 */
using System;
using System.IO;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace ValdaTec.Concrete.Logging.Serilog
{
  public class LogEventRelaySink : ILogEventSink
  {
    /// <summary>
    /// Audit events are passed on as the bare rendered message, with no timestamp, level or
    /// trailing newline.
    /// </summary>
    private readonly ITextFormatter auditFormatter = new MessageTemplateTextFormatter("{Message:lj}",formatProvider: null);
    private readonly ITextFormatter formatter = new MessageTemplateTextFormatter(
      "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u}] {Message:lj}{NewLine}{Exception}",
      null);

    public void Emit(LogEvent logEvent)
    {
      using var sw = new StringWriter();
      // Audit is checked first, so an event that carries both marker properties goes only to
      // AuditEventLogged.
      if (logEvent.Properties.ContainsKey("AuditEventData"))
      {
        auditFormatter.Format(logEvent, sw);
        AuditEventLogged?.Invoke(this, sw.ToString());
      }
      else if (logEvent.Properties.ContainsKey("AutomationEventData"))
      {
        formatter.Format(logEvent, sw);
        AutomationEventLogged?.Invoke(this, sw.ToString());
      }
      else
      {
        formatter.Format(logEvent, sw);
        DebugEventLogged?.Invoke(this, sw.ToString());
      }
    }

    /// <summary>
    /// These events are static, so a handler receives output from every instance of this sink.
    /// </summary>
    public static event EventHandler<string> AuditEventLogged;
    public static event EventHandler<string> AutomationEventLogged;
    public static event EventHandler<string> DebugEventLogged;
  }
}
