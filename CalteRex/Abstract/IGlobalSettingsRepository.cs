/*
 * A disposable settings repository that raises update and reload events, reports whether settings
 * exist, and watches its cache file.
 */
using System;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings;

namespace CalteRex.Abstract
{
    public interface IGlobalSettingsRepository : IDisposable
    {
        event EventHandler SettingsUpdated;
        event EventHandler SettingsReloaded;

        bool HasSettings { get; }
        void WatchForCacheFileChanges();
        void Refresh();
    }
}
