/*
 * Resolves the converter for a given source and target model type pair from ContainerHolder, so
 * each conversion step uses whatever converter is registered there.
 */
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.Conversion;
using ValdaTec.Models;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Settings.Conversion
{
    public class SettingsModelConverterFactory : ISettingsModelConverterFactory
    {
        public ISettingsModelConverter<TFrom, TTo> Create<TFrom, TTo>()
            where TFrom : class, new()
            where TTo : class, new()
        {
            return ContainerHolder.Resolve<ISettingsModelConverter<TFrom, TTo>>();
        }
    }
}
