using System;
using ValdaTec.Models.Events;
using NLog.Config;

namespace ValdaTec.Abstract
{
    public interface INLogConfigurationBuilder
    {
        INLogConfigurationBuilder SetBaseFolder(string path);

        INLogConfigurationBuilder ConfigureTextDebugLog();

        INLogConfigurationBuilder ConfigureWindowsEventLog();

        INLogConfigurationBuilder ConfigureJsonAuditLog();

        INLogConfigurationBuilder ConfigureAutomationLog();

        INLogConfigurationBuilder WatchForConfigChanges();

        event EventHandler<NLogConfigurationBuilderNotifyEventArgs> ConfigurationChanged;

        event EventHandler<NLogConfigurationBuilderNotifyEventArgs> Error;

        LoggingConfiguration Build();
    }
}
