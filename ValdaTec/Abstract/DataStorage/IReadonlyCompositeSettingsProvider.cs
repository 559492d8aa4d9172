/*
 * Base contract of ICompositeSettingsProvider: the domain DNS name, current delegate data,
 * settings loaded per domain, and REST client settings built from optional existing settings.
 */
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.Settings;

namespace ValdaTec.Abstract.DataStorage
{
    public interface IReadonlyCompositeSettingsProvider
    {
        string CurrentDomainDnsName { get; }

        GarsaviaAdCurrentDelegate LoadCurrentDelegateData();
        SelmeRioCompositeSettings Load(string domain = null);
        IRestClientSettings LoadRestSettings(SelmeRioCompositeSettings existingSettings = null);
    }
}
