/*
 * Runs the service's start and stop sequence, wiring the injected components together. Start
 * initializes the cache invalidator and hooks account-key changes. It then hands the rest of
 * startup to a callback given to the container initializer: telemetry, the health notice, settings
 * sync, credential store migration, and then the relay, the settings change monitor and every
 * daemon. Stop cancels the shared token first, so a callback still in progress returns at its next
 * cancellation check, then stops each piece and waits for tracked tasks. Settings and account-key
 * events re-check the API key or rebuild credentials, and a daemon error triggers a connectivity
 * check.
 */
using System;
using System.Linq;
using System.Threading;
using ObveRio.Abstract;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using ValdaTec.Models.Audit;
using ValdaTec.Models.Events;
using ValdaTec.Models.Logging.Automation;

namespace ObveRio.Concrete
{
    public class ObveRioCore : IObveRioCore, IDisposable
    {
        private readonly ILoggerService loggerService;
        private readonly ICustomAdContainerInitializer containerInitializer;
        private readonly IObveRioRelay serviceRelay;
        private readonly ICredStoreMigrator credStoreMigrator;
        private readonly IServiceHealthMonitor healthMonitor;
        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly ICredentialCacheRebuilder credentialCacheRebuilder;
        private readonly IGarsaviaSettingsChangeMonitor settingsChangeMonitor;
        private readonly IMachinePersistentSettings machineSettings;
        private readonly IDataCacheItemInvalidator cacheItemInvalidator;
        private readonly ITaskFactory taskFactory;
        private readonly IAdDataAccessSessionManager adDataAccessSessionManager;
        private readonly ITaskTracker taskTracker;
        private readonly IDaemon[] daemons;
        private readonly IDomainControllerTelemetryReporter telemetryReporter;
        /// <summary>
        /// Shared by the startup callback, the credential cache rebuild and Stop. It is created
        /// once in the constructor, cancelled by Stop and disposed only by Dispose, so a Start
        /// after Stop sees a token that is already cancelled and its callback returns at once.
        /// </summary>
        private CancellationTokenSource cancelToken;

        public ObveRioCore(ILoggerService loggerService, ICustomAdContainerInitializer containerInitializer, IObveRioRelay serviceRelay, ICredStoreMigrator credStoreMigrator, IServiceHealthMonitor healthMonitor, ICompositeSettingsProvider settingsProvider, ICredentialCacheRebuilder credentialCacheRebuilder, IGarsaviaSettingsChangeMonitor settingsChangeMonitor, IMachinePersistentSettings machineSettings, ITaskFactory taskFactory, IDataCacheItemInvalidator cacheItemInvalidator, IAdDataAccessSessionManager adDataAccessSessionManager, ITaskTracker taskTracker, System.Collections.Generic.IEnumerable<IDaemon> daemons, IDomainControllerTelemetryReporter telemetryReporter)
        {
            this.loggerService = loggerService;
            this.containerInitializer = containerInitializer;
            this.serviceRelay = serviceRelay;
            this.credStoreMigrator = credStoreMigrator;
            this.healthMonitor = healthMonitor;
            this.settingsProvider = settingsProvider;
            this.credentialCacheRebuilder = credentialCacheRebuilder;
            this.settingsChangeMonitor = settingsChangeMonitor;
            this.machineSettings = machineSettings;
            this.taskFactory = taskFactory;
            this.cacheItemInvalidator = cacheItemInvalidator;
            this.adDataAccessSessionManager = adDataAccessSessionManager;
            this.taskTracker = taskTracker;
            // Copied to an array so the enumerable is enumerated once and the same daemon
            // instances are hooked, started, stopped and disposed.
            this.daemons = daemons.ToArray();
            this.telemetryReporter = telemetryReporter;
            cancelToken = new CancellationTokenSource();
        }

        /// <summary>
        /// Undoes only what Start did outside the callback and releases resources; the settings
        /// monitor and the daemon error handlers are detached in Stop instead.
        /// </summary>
        public void Dispose()
        {
            settingsProvider.AccountKeyChanged -= SettingsProvider_AccountKeyChanged;
            cancelToken.Dispose();

            foreach (var daemon in daemons)
                daemon.Dispose();
        }

        public void Start()
        {
            loggerService.Audit(new AuditEvent(AuditEventKind.ServiceStateChange, "Service startup."));

            loggerService.Info(LogEventCategory.SystemStateChange, LogEventFunctionalArea.None, "Enter core START");

            cacheItemInvalidator.Initialize();

            settingsProvider.AccountKeyChanged += SettingsProvider_AccountKeyChanged;

            // The startup work runs in this callback rather than inline, and its result is not
            // observed here; Exit core START below is logged when this call returns, which need
            // not mean the callback has finished.
            containerInitializer.EnsureInitializedAsync(cancelToken.Token, 5, () =>
            {
                // Stop may have cancelled before initialization completed; returning here skips
                // all of the startup work.
                if (cancelToken.Token.IsCancellationRequested)
                    return;

                loggerService.Info(LogEventCategory.ExternalApi, LogEventFunctionalArea.TelemetryReport, "Performing initial telemetry report");
                telemetryReporter.Report();

                healthMonitor.ServiceStarting();

                ForceClientSettingsSync();

                credStoreMigrator.Migrate(cancelToken.Token);

                // Re-checking after migration keeps a stop requested during migration from
                // starting the relay and the daemons.
                if (cancelToken.Token.IsCancellationRequested)
                    return;

                loggerService.Info(LogEventCategory.SystemStateChange, LogEventFunctionalArea.None, "Start service daemons");

                serviceRelay.Start();

                // The handler is subscribed before the monitor starts, so no change the monitor
                // raises is missed.
                settingsChangeMonitor.SettingsChanged += SettingsChangeMonitorOnSettingsChanged;
                settingsChangeMonitor.Start();

                // Error handlers are attached before any daemon starts, so an early failure still
                // reaches Daemon_Error.
                HookDaemons();

                foreach (var daemon in daemons)
                    daemon.Start();

                loggerService.Info(LogEventCategory.SystemStateChange, LogEventFunctionalArea.None, "All service daemons started");

                // With this TestingMode flag set, startup throws on purpose after all daemons have
                // started.
                if (machineSettings.TestingMode.HasFlag(TestingModeFlags.FatalStartupError))
                    throw new Exception("TEST FATAL STARTUP ERROR HANDLING - NOT A REAL ERROR");
            });

            loggerService.Info(LogEventCategory.SystemStateChange, LogEventFunctionalArea.None, "Exit core START");
        }

        public void Stop()
        {
            loggerService.Audit(new AuditEvent(AuditEventKind.ServiceStateChange, "Service shutdown."));

            loggerService.Info(LogEventCategory.SystemStateChange, LogEventFunctionalArea.None, "Stop service daemons");

            // Cancelling first makes the startup callback and any credential rebuild stop at their
            // next check before the components they use are stopped.
            cancelToken?.Cancel();
            adDataAccessSessionManager.NotifyCancelSessionCleanupOperations();

            healthMonitor.ServiceStopping();

            // Daemons stop before their error handlers are detached, so an error raised while
            // stopping still triggers a connectivity check.
            foreach (var daemon in daemons)
                daemon.Stop();

            // If the startup callback never ran, this call and the unsubscription below remove
            // handlers that were never added, which C# treats as a no-op.
            UnhookDaemons();

            settingsChangeMonitor.Stop();
            settingsChangeMonitor.SettingsChanged -= SettingsChangeMonitorOnSettingsChanged;

            serviceRelay.Stop();

            loggerService.Info(LogEventCategory.SystemStateChange, LogEventFunctionalArea.None, "All service daemons stopped");

            loggerService.Info(LogEventCategory.SystemStateChange, LogEventFunctionalArea.None, "Wait for all async tasks to exit");
            // Blocks until every task the tracker knows of has ended, so the stopped automation
            // event is logged only after that work is finished.
            taskTracker.WaitForAll();
            loggerService.Info(LogEventCategory.SystemStateChange, LogEventFunctionalArea.None, "All async tasks stopped");

            loggerService.AutomationInfo(AutomationEventKind.ServiceStopped);
        }

        private void SettingsChangeMonitorOnSettingsChanged(object sender, EventArgs e)
        {
            loggerService.Debug(LogEventCategory.SettingsManagement, LogEventFunctionalArea.GlobalSettings, "GARSAVIA SETTINGS CHANGE");

            loggerService.AutomationInfo(AutomationEventKind.ConfigChangeReload);

            // CheckApiKey runs on a task from the factory, so the monitor's event thread is not
            // blocked.
            taskFactory.Run(() => settingsProvider.CheckApiKey(null, true));
        }

        private void SettingsProvider_AccountKeyChanged(object sender, AccountKeyChangedEventArgs e)
        {
            // Passes the key strings of both the old and the new account key, with either one null
            // when its key object is null. The shared token lets Stop interrupt the rebuild.
            credentialCacheRebuilder.RebuildCredentialCache(e.OldAccountKey?.GetKey(), e.NewAccountKey?.GetKey(), cancelToken.Token);
        }

        private void ForceClientSettingsSync()
        {
            // Loads the settings (passing true) and saves them straight back. This is skipped when
            // saving is not permitted, or when the load yields nothing or no shared section.
            if (!settingsProvider.CanSave(null))
                return;

            var settings = settingsProvider.Load(true);
            if (settings?.SharedSettings == null)
                return;

            settingsProvider.Save(settings);
        }

        private void HookDaemons()
        {
            foreach (var daemon in daemons)
                daemon.Error += Daemon_Error;
        }

        private void UnhookDaemons()
        {
            foreach (var daemon in daemons)
                daemon.Error -= Daemon_Error;
        }

        private void Daemon_Error(object sender, ErrorEventArgs e)
        {
            // An error from any daemon triggers a connectivity check; the event arguments are not
            // inspected.
            healthMonitor.PerformConnectivityCheck();
        }
    }
}
