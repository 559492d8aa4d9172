using System;
using ValdaTec.Abstract.DataStorage.Local.Blob;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Models.DataStorage.Local.Settings;

namespace ValdaTec.Concrete.DataStorage.Local.Settings
{
    /// <summary>
    /// Local settings of the client programs (proxy), kept as a JSON value under the client's registry root
    /// (<see cref="Constants.LocalStorage.CurrentRegistryRoot"/>, HKLM).
    /// </summary>
    public class ClientMachinePersistentSettings : IClientMachinePersistentSettings
    {
        private const string LocalSettingsValue = "LocalSettings";
        private static readonly object SyncObject = new object();

        private readonly ILocalBlobStorage blobStorage;

        public ClientMachinePersistentSettings(ILocalBlobStorage blobStorage)
        {
            this.blobStorage = blobStorage;
        }

        public SelmeRioClientLocalSettings LocalSettings
        {
            get
            {
                lock (SyncObject)
                {
                    return blobStorage.LoadHklm<SelmeRioClientLocalSettings>(LocalSettingsValue) ?? new SelmeRioClientLocalSettings();
                }
            }
        }

        public void UpdateLocalSettings(Func<SelmeRioClientLocalSettings, SelmeRioClientLocalSettings> updateFunc)
        {
            lock (SyncObject)
            {
                var current = blobStorage.LoadHklm<SelmeRioClientLocalSettings>(LocalSettingsValue) ?? new SelmeRioClientLocalSettings();
                var updated = updateFunc(current) ?? current;
                blobStorage.SaveHklm(LocalSettingsValue, updated);
            }
        }
    }
}
