/*
 * Changes go through a function that receives the current local settings and returns their
 * replacement.
 */
using System;
using ValdaTec.Models.DataStorage.Local.Settings;

namespace ValdaTec.Abstract.DataStorage.Local.Settings
{
    public interface IClientMachinePersistentSettings
    {
        SelmeRioClientLocalSettings LocalSettings { get; }
        void UpdateLocalSettings(Func<SelmeRioClientLocalSettings, SelmeRioClientLocalSettings> updateFunc);
    }
}
