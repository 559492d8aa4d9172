namespace ValdaTec.Models.DataStorage.Settings
{
    public enum ConfigurationValidationErrorKind
    {
        FatalValidationFailure = 0,
        CannotLoadFromRegistry = 1,
        NoMonitoringPolicies = 2,
        NoMonitoredEntitiesInPolicy = 3,
        DomainRootInMonitoredEntitiesInPolicy = 4,
        NoValidNotificationAddress = 5,
        NotificationAddressValidationFailure = 6,
        ApiKeyEmpty = 7,
        ApiKeyInvalid = 8,
        ApiKeyInactive = 9,
        ApiKeyAccountInactive = 10,
        ApiKeyValidationFailure = 11,
    }
}
