/*
 * Wraps one configuration validation error as a health-status detail payload.
 */
using ValdaTec.Models.DataStorage.Settings;
using Newtonsoft.Json;

namespace ValdaTec.Models
{
    public class ServiceHealthStatusInvalidConfigurationDetails
    {
        public ConfigurationValidationError ValidationError { get; set; }
    }
}
