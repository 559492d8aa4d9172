using System.Collections.Generic;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.Settings;

namespace ValdaTec.Abstract.DataStorage
{
    public interface ICompositeSettingsProvider : IReadonlyCompositeSettingsProvider
    {
        SelmeRioCompositeSettings Load();

        IReadOnlyList<GarsaviaAdServer> GetServerContainers(
            bool includeOffline,
            bool includeOfflineDelegate,
            bool includeSelf);

        void SaveCurrentDelegateData(GarsaviaAdCurrentDelegate data);
        bool CanSave(List<string> updatableServerNames = null);
        void Save(SelmeRioCompositeSettings settings);
    }
}
