/*
 * Supplies the Garsavia client settings object through a single method.
 */
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace ZenveLin.Abstract {
    public interface IClientSettingsProvider {
        GarsaviaClientSettings GetGarsaviaClientSettings();
    }
}
