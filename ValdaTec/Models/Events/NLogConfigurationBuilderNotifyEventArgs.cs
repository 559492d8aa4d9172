using System;
using ValdaTec.Models.Logging;
using ValdaTec.Models;

namespace ValdaTec.Models.Events
{
    /// <summary>
    /// A change or an error reported by the NLog configuration builder, with what the listener needs to log it.
    /// </summary>
    public class NLogConfigurationBuilderNotifyEventArgs : EventArgs
    {
        public NLogConfigurationBuilderNotifyEventArgs(NLogConfigurationBuilderNotifyTypes type, LogEventCategory category,
            LogEventFunctionalArea area, Exception exception, string message)
        {
            Type = type;
            Category = category;
            Area = area;
            Exception = exception;
            Message = message;
        }

        public NLogConfigurationBuilderNotifyTypes Type { get; }

        public LogEventCategory Category { get; }

        public LogEventFunctionalArea Area { get; }

        public Exception Exception { get; }

        public string Message { get; }
    }
}
