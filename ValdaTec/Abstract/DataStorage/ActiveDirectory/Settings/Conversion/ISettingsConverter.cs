/*
 * Upgrade returns a SettingsUpgradeResult, while Downgrade reports only a bool.
 */
using ValdaTec.Models.DataStorage.Settings;

namespace ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.Conversion
{
    public interface ISettingsConverter
    {
        SettingsUpgradeResult Upgrade();
        bool Downgrade();
    }
}
