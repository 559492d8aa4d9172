using System;
using System.Collections.Generic;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.Events;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Abstract.DataStorage
{
    public interface ICompositeSettingsProvider : IReadonlyCompositeSettingsProvider
    {
        /// <summary>
        /// Raised when the subscription's account key changes.
        /// </summary>
        event EventHandler<AccountKeyChangedEventArgs> AccountKeyChanged;

        SelmeRioCompositeSettings Load();

        /// <summary>
        /// Loads the settings; with <paramref name="noCache"/> the shared settings are read from AD bypassing the cache.
        /// </summary>
        SelmeRioCompositeSettings Load(bool noCache);

        IReadOnlyList<GarsaviaAdServer> GetServerContainers(
            bool includeOffline,
            bool includeOfflineDelegate,
            bool includeSelf);

        void SaveCurrentDelegateData(GarsaviaAdCurrentDelegate data);
        bool CanSave(List<string> updatableServerNames = null);
        void Save(SelmeRioCompositeSettings settings);

        /// <summary>
        /// Checks the API key of the settings against the account status and returns its status.
        /// </summary>
        ApiKeyStatus CheckApiKey(SelmeRioCompositeSettings settings = null, bool forceSaveAccountStatus = false);

        /// <summary>
        /// Gets the account status and saves any change of the subscription plan into the shared settings; with
        /// <paramref name="forceSaveAccountStatus"/> the plan details are written even when no change was detected.
        /// </summary>
        SubscriptionPlanChangedTypes GetAccountStatusAndSaveAnySubscriptionPlanChanges(SelmeRioCompositeSettings settings = null, bool forceSaveAccountStatus = false);
    }
}
