/*
 * Exposes the current domain's DNS name, a SettingsLoaded event, and loaders for shared settings
 * and current delegate data.
 */
using System;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.Events;

namespace ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings
{
    public interface IReadOnlySharedSettingsProvider
    {
        event EventHandler<SharedSettingsLoadedEventArgs> SettingsLoaded;

        string CurrentDomainDnsName { get; }

        GarsaviaAdCurrentDelegate LoadCurrentDelegateData();
        SelmeRioSharedSettings Load(string domain = null);
        /// <summary>
        /// Has the same signature as Load, and both default domain to null.
        /// </summary>
        SelmeRioSharedSettings LoadForDomainWithoutCache(string domain = null);
    }
}
