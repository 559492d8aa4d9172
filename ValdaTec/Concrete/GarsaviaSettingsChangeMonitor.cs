/*
 * Watches the directory container that holds the global Garsavia shared settings and turns each
 * change into events. Start registers a handler for that container under a name built from the
 * type name, and Stop removes it using the same name. Both hold syncObj, and the stored path tells
 * Stop whether anything needs removing. Each notification parses the previous and current JSON and
 * diffs them, then logs the diff. It raises CmpTriggerChanged and DelegateChanged when their
 * fields appear in the diff, and finally raises SettingsChanged.
 */
using System;
using System.Linq;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.InternalLibraries.Diffing;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValdaTec.Concrete
{
    public class GarsaviaSettingsChangeMonitor : IGarsaviaSettingsChangeMonitor
    {
        private readonly ILoggerService loggerService;
        private readonly IJsonDiffer jsonDiffer;
        private readonly IAdObjectChangeNotifier adObjectChangeNotifier;
        /// <summary>
        /// Set by Start and cleared by Stop. Null means not listening, so Stop before Start, or a
        /// second Stop, does nothing.
        /// </summary>
        private string settingsContainerPath;
        private readonly object syncObj=new object();

        public GarsaviaSettingsChangeMonitor(ILoggerService loggerService, IJsonDiffer jsonDiffer,
            IAdObjectChangeNotifier adObjectChangeNotifier)
        {
            this.loggerService = loggerService;
            this.jsonDiffer = jsonDiffer;
            this.adObjectChangeNotifier = adObjectChangeNotifier;
        }

        public event EventHandler SettingsChanged;
        public event EventHandler CmpTriggerChanged;
        public event EventHandler DelegateChanged;
        
        public void Start()
        {
            lock (syncObj)
            {
                // The handler name passed here must match the one Stop uses to unregister.
                settingsContainerPath = AdContainerId.GarsaviaGlobalSettingsVersion(null,5).DistinguishedName.ToString();
                adObjectChangeNotifier.ListenForContainerDataChangesBaseScope(settingsContainerPath,
                    GetType().Name + ".ObjectChangeNotifier_GarsaviaSettingsChanged",
                    ObjectChangeNotifier_GarsaviaSettingsChanged);    
            }
        }

        public void Stop()
        {
            lock (syncObj)
            {
                if (!string.IsNullOrWhiteSpace(settingsContainerPath))
                {
                    adObjectChangeNotifier.UnregisterChangeEventHandler(settingsContainerPath,
                        GetType().Name + ".ObjectChangeNotifier_GarsaviaSettingsChanged");
                    settingsContainerPath = null;    
                }
            }
        }

        private void ObjectChangeNotifier_GarsaviaSettingsChanged(AdObjectChangedEventArgs e)
        {
            loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection, "GARSAVIA SETTINGS CHANGE: " + e.DistinguishedName);
            loggerService.AutomationInfo(Models.Logging.Automation.AutomationEventKind.SettingsChangeDetected);
            // Stays null when parsing or diffing throws; in that case the failure is logged along
            // with both raw JSON texts.
            JToken diff = null;
            try
            {
                var oldSettings=e.TryParsePreviousJsonData<SelmeRioSharedSettings>();
                var newSettings=e.TryParseCurrentJsonData<SelmeRioSharedSettings>();
                diff = jsonDiffer.Diff(oldSettings, newSettings);
            }
            catch (Exception ex)
            {
                loggerService.Error(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,  ex, "Unable to diff the Garsavia settings from Active Directory.");
                loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,  "Old JSON data: " + e.PreviousJsonData);
                loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,   "Updated JSON data: " + e.CurrentJsonData);
            }

            // A null diff, whether it comes from the differ or from a failure above, ends
            // processing without raising any event.
            if (diff == null) return;

            string diffString = JsonConvert.SerializeObject(diff, Formatting.Indented);
            loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection, "DIFF:" + Environment.NewLine + diffString);

            try
            {
                // The checks run under the same lock as Start and Stop, so they do not interleave
                // with registration changes. CmpTriggerChanged is raised before DelegateChanged,
                // and both come before SettingsChanged.
                lock (syncObj)
                {
                    HandleCmpTriggerChange(diff);
                    HandleDelegateChange(diff);
                }
            }
            catch (Exception ex)
            {
                loggerService.Error(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,  ex, "Error analyzing JSON changes. " + ex.Message + ": " + JsonConvert.SerializeObject(diff));
            }
            finally
            {
                // Raised in finally so subscribers hear about every change that produced a diff,
                // even when the specific checks or their handlers throw.
                SettingsChanged?.Invoke(this, EventArgs.Empty);
            }
            
        }

        private void HandleCmpTriggerChange(JToken diff)
        {
            loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,   "Checking for CMP Trigger changes");
            // JSONPath queries against the diff. A change to the hour, the minute or both under
            // General raises CmpTriggerChanged exactly once.
            if (diff.SelectTokens("$.General.CmpTriggerHour").Any()
               || diff.SelectTokens("$.General.CmpTriggerMinute").Any())
            {
                loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,  "CMP Trigger changed, firing event");
                CmpTriggerChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void HandleDelegateChange(JToken diff)
        {
            loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,   "Checking for Delegate change");
            // Only the delegate server machine id under General counts as a delegate change.
            if (diff.SelectTokens("$.General.DelegateServerMachineId").Any())
            {
                loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,   "Delegate changed, firing event");
                DelegateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        
        
    }
}
