/*
 * Adds a per-daemon enable switch and a required initial delay on top of DaemonBase, and every
 * concrete daemon in this folder derives from it. The constructor reads the enabled state once,
 * keyed by the runtime type name, and stores it. Start and Stop then consult that cached value. A
 * disabled daemon logs that it is not starting and never reaches the base Start or Stop.
 * Subclasses supply DesiredInitialDelay, which becomes the base InitialDelay.
 */
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Concrete;
using ValdaTec.Models;
using System;
using ValdaTec.Abstract;

namespace ObveRio.Concrete.ServiceDaemons
{
    public abstract class ServiceDaemonBase<TScheduler> : DaemonBase<TScheduler>
        where TScheduler : IDaemonScheduler
    {
        /// <summary>
        /// Fixed at construction, so a change to the persisted setting affects a daemon only when a
        /// new instance is created.
        /// </summary>
        private readonly bool enabled;

        protected ServiceDaemonBase(Func<IMutex> mutexFactory, Func<IManualResetEvent> eventFactory, ITaskFactory taskFactory,
            ILoggerService loggerService, IUnexpectedErrorHandler errorHandler, ICompositeSettingsProvider settingsProvider,
            IMachinePersistentSettings machinePersistentSettings, TScheduler scheduler)
            : base(mutexFactory, eventFactory, taskFactory, loggerService, errorHandler, settingsProvider,
                machinePersistentSettings, scheduler)
        {
            // GetType().Name returns the concrete subclass name, for example
            // "GarbageCollectionDaemon", so each derived daemon has its own setting.
            this.enabled = MachinePersistentSettings.GetDaemonEnabledState(GetType().Name);
        }

        protected override TimeSpan InitialDelay
        {
            // Forwards to the abstract property, so every subclass must choose its own first-run
            // delay.
            get { return DesiredInitialDelay; }
        }

        protected abstract TimeSpan DesiredInitialDelay { get; }

        public override void Start()
        {
            // A disabled daemon returns before base.Start, so none of the base start-up work
            // happens for it.
            if (!enabled)
            {
                Logger.Info(LogEventCategory.Service, LogEventFunctionalArea.Service,
                    "Service Daemon " + GetType().Name + " NOT starting due to a diagnostic registry setting.");
                return;
            }

            Logger.Info(LogEventCategory.Service, LogEventFunctionalArea.Service,
                "Service Daemon " + GetType().Name + " starting.");
            base.Start();
        }

        public override void Stop()
        {
            // Mirrors Start: base.Stop is called only for a daemon whose base.Start could have
            // run.
            if (enabled)
                base.Stop();
        }
    }
}
