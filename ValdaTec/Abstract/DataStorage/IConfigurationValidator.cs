/*
 * Validate returns a read-only list of ConfigurationValidationError values.
 */
using System.Collections.Generic;
using ValdaTec.Models.DataStorage.Settings;

namespace ValdaTec.Abstract.DataStorage
{
    public interface IConfigurationValidator
    {
        IReadOnlyList<ConfigurationValidationError> Validate();
    }
}
