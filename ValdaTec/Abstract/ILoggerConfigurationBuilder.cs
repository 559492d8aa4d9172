/*
 * Declares a fluent, disposable builder for logger configuration. Each method returns an
 * ILoggerConfigurationBuilder so calls can chain. The options cover a base folder, multi-process
 * and async modes, text debug, Windows event, JSON audit, automation and console outputs, an event
 * relay and config watching. ILoggerService.Configure hands an instance of this type to a caller's
 * action.
 */
using System;

namespace ValdaTec.Abstract
{
    public interface ILoggerConfigurationBuilder : IDisposable
    {
        ILoggerConfigurationBuilder SetBaseFolder(string path);

        ILoggerConfigurationBuilder UseMultiProcessLogFiles();

        ILoggerConfigurationBuilder UseAsyncLogging();

        ILoggerConfigurationBuilder ConfigureTextDebugLog();

        ILoggerConfigurationBuilder ConfigureWindowsEventLog();

        ILoggerConfigurationBuilder ConfigureJsonAuditLog();

        ILoggerConfigurationBuilder ConfigureAutomationLog();

        ILoggerConfigurationBuilder ConfigureConsoleLog();

        ILoggerConfigurationBuilder UseEventRelay();

        ILoggerConfigurationBuilder WatchForConfigChanges();
    }
}
