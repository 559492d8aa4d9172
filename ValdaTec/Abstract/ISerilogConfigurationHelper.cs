/*
 * Declares a helper that builds a Serilog LoggerConfiguration. It exposes the logs path, a
 * LoggingLevelSwitch whose level can change at run time, and audit and automation enable flags.
 */
using Serilog;
using Serilog.Core;

namespace ValdaTec.Abstract
{
    public interface ISerilogConfigurationHelper
    {
        LoggerConfiguration Build();

        string LogsPath { get; }
        LoggingLevelSwitch LevelSwitch { get; }
        bool AuditLogEnabled { get; }
        bool AutomationLogEnabled { get; }
    }
}
