/*
 * Exposes a shared settings provider through the IGlobalSettingsRepository interface. It forwards
 * calls to that provider and re-raises its two events with the original sender and arguments. The
 * provider passed in must also implement IGlobalSettingsRepository, because the constructor casts
 * it and subscribes to its events at once.
 */
using CalteRex.Abstract;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings;
using System;

namespace CalteRex.Concrete
{
    public class GlobalSettingsRepositoryWrapper : IGlobalSettingsRepository, IDisposable
    {
        private IGlobalSettingsRepository innerProvider;

        public GlobalSettingsRepositoryWrapper(IReadOnlySharedSettingsProvider sharedSettingsProvider)
        {
            innerProvider = sharedSettingsProvider as IGlobalSettingsRepository;
            innerProvider.SettingsUpdated += InnerProviderOnSettingsUpdated;
            innerProvider.SettingsReloaded += InnerProviderOnSettingsReloaded;
        }

        public event EventHandler SettingsUpdated;
        public event EventHandler SettingsReloaded;

        public bool HasSettings => innerProvider.HasSettings;

        /// <summary>
        /// Unsubscribes from the inner events so the inner provider no longer holds a reference to
        /// this wrapper; the null check makes repeated calls harmless.
        /// </summary>
        public void Dispose()
        {
            if (innerProvider != null)
            {
                innerProvider.SettingsUpdated -= InnerProviderOnSettingsUpdated;
                innerProvider.SettingsReloaded -= InnerProviderOnSettingsReloaded;
                innerProvider = null;
            }
        }

        public void WatchForCacheFileChanges()
        {
            innerProvider.WatchForCacheFileChanges();
        }

        public void Refresh()
        {
            innerProvider.Refresh();
        }

        /// <summary>
        /// Forwards only when something has subscribed to the wrapper's event.
        /// </summary>
        private void InnerProviderOnSettingsReloaded(object sender, EventArgs e)
        {
            SettingsReloaded?.Invoke(sender, e);
        }

        private void InnerProviderOnSettingsUpdated(object sender, EventArgs e)
        {
            SettingsUpdated?.Invoke(sender, e);
        }
    }
}
