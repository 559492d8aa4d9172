/*
 * Create returns a converter for one type pair, with the same constraints as
 * ISettingsModelConverter.
 */
namespace ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.Conversion
{
    public interface ISettingsModelConverterFactory
    {
        ISettingsModelConverter<TFrom,TTo> Create<TFrom,TTo>()
            where TFrom : class, new()
            where TTo : class, new();
    }
}
