/*
 * Decides when this machine should request the periodic summary email and records when it last did
 * so. IsTimeToRun goes on only if this machine is the current delegate and the feature is enabled.
 * It sets up per-delegate tracking data on first use, then hands off to a schedule-specific check
 * that compares now with the stored last-run time. RunNow sends the alert and stamps the last-run
 * time into the delegate data. It is the only path that advances that time after the first check,
 * so once a schedule is due, IsTimeToRun keeps returning true until RunNow is called.
 */
using System;
using System.ComponentModel;
using System.Linq;
using ObveRio.Abstract;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.Logging.Automation;

namespace ObveRio.Concrete
{
    public class PeriodicSummaryEmailRunner : IPeriodicSummaryEmailRunner
    {
        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly IMachinePersistentSettings persistentSettings;
        private readonly IDateTimeProvider dateTimeProvider;
        private readonly IGarsaviaAlertSender alertSender;
        private readonly ILoggerService loggerService;

        public PeriodicSummaryEmailRunner(
            ICompositeSettingsProvider settingsProvider,
            IMachinePersistentSettings persistentSettings,
            IDateTimeProvider dateTimeProvider,
            IGarsaviaAlertSender alertSender,
            ILoggerService loggerService)
        {
            this.settingsProvider = settingsProvider;
            this.persistentSettings = persistentSettings;
            this.dateTimeProvider = dateTimeProvider;
            this.alertSender = alertSender;
            this.loggerService = loggerService;
        }

        public bool IsTimeToRun()
        {
            loggerService.Trace(LogEventCategory.Notification, LogEventFunctionalArea.DelegateStateTracking, $"Enter {GetType().Name}.{nameof(IsTimeToRun)}");
            var settings = settingsProvider.Load(true);
            if (IsServerDelegate(settings))
            {
                loggerService.Info(LogEventCategory.Notification, LogEventFunctionalArea.DelegateStateTracking, "Server is delegate. Checking Periodic Summary status...");

                // Casts the shared settings to SelmeRioSharedSettingsV5. If they are of another
                // type, this throws InvalidCastException.
                var periodicSummarySettings = ((SelmeRioSharedSettingsV5)settings.SharedSettings).Administration.PeriodicSummaryEmail;
                if (!periodicSummarySettings.Enabled)
                {
                    return false;
                }
                var currentDelegateData = settingsProvider.LoadCurrentDelegateData();

                if (periodicSummarySettings.Schedule == JobSchedule.ByCalendarMonth)
                {
                    // A calendar-month schedule needs the day, hour and minute stored in these run
                    // settings. When they are absent, a fresh instance is saved and both a debug
                    // entry and an automation event (with a null old value) are logged.
                    if (currentDelegateData.PeriodicSummaryScheduleRunSettings == null)
                    {
                        currentDelegateData.PeriodicSummaryScheduleRunSettings =
                            new PeriodicSummaryScheduleRunSettings();
                        settingsProvider.SaveCurrentDelegateData(currentDelegateData);
                        loggerService.Debug(LogEventCategory.Notification,
                            LogEventFunctionalArea.DelegateStateTracking,
                            $"Periodic Summary schedule is {System.Enum.GetName(typeof(JobSchedule), periodicSummarySettings.Schedule)}({(int) periodicSummarySettings.Schedule}) but does not have any settings. Added new {nameof(PeriodicSummaryScheduleRunSettings)}.");
                        loggerService.AutomationInfo(AutomationEventKind.PeriodicSummaryScheduleRunSettings,
                            new {OldValue = (PeriodicSummaryScheduleRunSettings) null, currentDelegateData.PeriodicSummaryScheduleRunSettings});
                    }
                }

                // On the first check by this delegate, now is recorded and false is returned, so
                // the first summary waits a full interval. For a daily schedule, a first check at
                // 09:00 Monday returns false, and the earliest true is 09:00 Tuesday.
                if (currentDelegateData.PeriodicSummaryLastRun == null)
                {
                    // First run by this delegate
                    loggerService.Info(LogEventCategory.Notification, LogEventFunctionalArea.DelegateStateTracking, "Periodic Summary has never been requested by this server. Initializing status tracking.");
                    currentDelegateData.PeriodicSummaryLastRun = dateTimeProvider.Now;
                    settingsProvider.SaveCurrentDelegateData(currentDelegateData);
                    return false;
                }

                var nowTime = dateTimeProvider.Now;
                var lastRun = currentDelegateData.PeriodicSummaryLastRun.Value;
                loggerService.Debug(LogEventCategory.Notification, LogEventFunctionalArea.DelegateStateTracking, $"Periodic Summary last ran at {lastRun}");
                loggerService.AutomationInfo(AutomationEventKind.DelegateState, new { lastRun });

                // Each schedule value maps to its own elapsed-time check. Only ByCalendarMonth
                // also uses the run settings.
                switch (periodicSummarySettings.Schedule)
                {
                    case JobSchedule.Daily:
                        return IsTimeToRunDaily(nowTime, lastRun);
                    case JobSchedule.Weekly:
                        return IsTimeToRunWeekly(nowTime, lastRun);
                    case JobSchedule.Every30Days:
                        return IsTimeToRunEvery30Days(nowTime, lastRun);
                    case JobSchedule.ByCalendarMonth:
                        return IsTimeToRunByCalendarMonth(nowTime, lastRun, currentDelegateData.PeriodicSummaryScheduleRunSettings);
                    default:
                        // Any schedule value not listed above throws instead of returning false.
                        throw new InvalidEnumArgumentException(nameof(periodicSummarySettings.Schedule),
                            (int) periodicSummarySettings.Schedule, typeof(JobSchedule));
                }
            }
            loggerService.Info(LogEventCategory.Notification, LogEventFunctionalArea.DelegateStateTracking, "Server is not delegate, exiting IsTimeToRun.");

            return false;
        }

        public void RunNow()
        {
            loggerService.Info(LogEventCategory.ServiceWork, LogEventFunctionalArea.DelegateStateTracking, "Requesting Periodic Summary Email from server...");
            loggerService.AutomationInfo(AutomationEventKind.PeriodicSummaryRunNow, null);
            alertSender.SendPeriodicSummaryAlert();

            var currentDelegateData = settingsProvider.LoadCurrentDelegateData();
            currentDelegateData.PeriodicSummaryLastRun = dateTimeProvider.Now;
            settingsProvider.SaveCurrentDelegateData(currentDelegateData);
        }

        /// <summary>
        /// Null settings count as not the delegate, so IsTimeToRun returns false.
        /// </summary>
        private bool IsServerDelegate(SelmeRioCompositeSettings settings)
        {
            return settings?.SharedSettings.IsMachineTheCurrentDelegate(persistentSettings.MachineId) ?? false;
        }

        private bool IsTimeToRunDaily(DateTime now, DateTime lastRun)
        {
            // Measures elapsed hours, not calendar days. A last run at 09:00 followed by now at
            // 08:59 the next day gives 23.98 hours and returns false.
            return (now - lastRun).TotalHours >= 24;
        }

        private bool IsTimeToRunWeekly(DateTime now, DateTime lastRun)
        {
            return (now - lastRun).TotalDays >= 7;
        }

        private bool IsTimeToRunEvery30Days(DateTime now, DateTime lastRun)
        {
            return (now - lastRun).TotalDays >= 30;
        }

        /// <summary>
        /// True when the last run fell in an earlier month (or year) and now is at or past the
        /// configured day, hour and minute of the current month. With Day=5, Hour=8, Minute=30 and
        /// a last run on 20 March, 5 April 08:29 returns false and 5 April 08:30 returns true.
        /// After RunNow stamps April, further April checks return false because the months are
        /// equal. Missing settings always return false.
        /// </summary>
        private bool IsTimeToRunByCalendarMonth(DateTime now, DateTime lastRun, PeriodicSummaryScheduleRunSettings settings)
        {
            if (settings == null)
            {
                return false;
            }
            var result = (lastRun.Year < now.Year || lastRun.Month < now.Month)
                         && (now.Day > settings.Day
                             || now.Day == settings.Day && (now.Hour > settings.Hour
                                 || now.Hour == settings.Hour && now.Minute >= settings.Minute));
            return result;
        }
    }
}
