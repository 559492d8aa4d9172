/*
 * Refreshes the account status, but only on the machine that the shared settings name as the
 * current delegate. Sync loads settings and compares the delegate against this machine's persisted
 * id. It then asks the settings provider to fetch the account status and save any subscription
 * plan changes, but only when an API key is present. Exceptions from these steps are caught and
 * logged, so a failed check does not propagate to the caller.
 */
using ObveRio.Abstract;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Models;
using System;

namespace ObveRio.Concrete
{
    public class AccountStatusSynchronizer : IAccountStatusSynchronizer
    {
        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly ILoggerService logger;
        private readonly IMachinePersistentSettings machinePersistentSettings;

        public AccountStatusSynchronizer(ICompositeSettingsProvider settingsProvider, ILoggerService logger, IMachinePersistentSettings machinePersistentSettings)
        {
            this.settingsProvider = settingsProvider;
            this.logger = logger;
            this.machinePersistentSettings = machinePersistentSettings;
        }

        public void Sync()
        {
            try
            {
                // Only sync if we're the delegate
                var settings = settingsProvider.Load(false);
                // Null settings count as not the delegate, so a machine whose settings fail to
                // load skips the sync.
                bool isTheDelegate = settings?.SharedSettings.IsMachineTheCurrentDelegate(machinePersistentSettings.MachineId) ?? false;
                if (!isTheDelegate)
                {
                    logger.Info(LogEventCategory.System, LogEventFunctionalArea.AccountStatusSync, "Server is not currently the delegate. Skipping account status check.");
                    return;
                }

                // Sync account status
                logger.Info(LogEventCategory.System, LogEventFunctionalArea.AccountStatusSync, "Server is delegate. Checking Account Status...");
                // Whitespace-only keys are treated as missing, the same as null or empty ones.
                if (!string.IsNullOrWhiteSpace(settings?.SharedSettings.ApiKey))
                {
                    // forceSaveAccountStatus = true to handle instances where we have settings saved down on disk (settings sync) but are missing the account status settings (not yet synced).
                    settingsProvider.GetAccountStatusAndSaveAnySubscriptionPlanChanges(null, true);
                }
                else
                {
                    logger.Error(LogEventCategory.System, LogEventFunctionalArea.AccountStatusSync, "Unable to sync account status. The API key is missing.");
                }
            }
            catch (Exception ex)
            {
                // The exception object goes to the logger, so one failed attempt is recorded with
                // its details instead of ending the caller's work.
                logger.Error(LogEventCategory.System, LogEventFunctionalArea.AccountStatusSync, ex, "Unable to sync account status.");
            }
        }
    }
}
