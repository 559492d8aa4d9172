/*
 * Convert returns nothing, so any result goes into the TTo instance passed in.
 */
namespace ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.Conversion
{
    public interface ISettingsModelConverter<TFrom,TTo>
        where TFrom : class, new()
        where TTo : class, new()
    {
        void Convert(TFrom fromSettings, TTo toSettings);
    }
}
