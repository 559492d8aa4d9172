/*
 * Moves settings from one directory container property to another while converting their schema.
 * It reads the old object, lets the caller's function fill a new one, and writes that to the
 * target, creating the target container if needed. The result is true only when every step
 * succeeds; a missing source, a null value, a declined conversion or any exception gives false.
 * The second overload fixes the target type to SelmeRioSharedSettings.
 */
using System;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.Conversion;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Settings.Conversion
{
    public class ActiveDirectorySettingsMigrator : IActiveDirectorySettingsMigrator
    {
        private readonly ILoggerService loggerService;
        private readonly IActiveDirectoryServices adServices;

        public ActiveDirectorySettingsMigrator(ILoggerService loggerService, IActiveDirectoryServices adServices)
        {
            this.loggerService = loggerService;
            this.adServices = adServices;
        }

        public bool TryMigrate<TFrom, TTo>(AdContainerId fromContainer, string fromPropertyName,
            AdContainerId toContainer, string toPropertyName, Func<TFrom, TTo, bool> schemaConvertFunc)
            where TFrom : class, new()
            where TTo : class, new()
        {
            loggerService.Trace($"Checking for settings to migrate...");
            try
            {
                if (adServices.ExistsByPath(fromContainer.LdapQuery))
                {
                    loggerService.Debug($"Attempting to read existing settings...");

                    var fromSettings = adServices.ReadProperty<TFrom>(fromContainer.LdapQuery, fromPropertyName);

                    if (fromSettings != null)
                    {
                        loggerService.Debug($"Got existing settings, attempting to convert schema...");
                        // The converter receives a freshly constructed target object, which the
                        // new() constraint allows, and returns false to cancel the write.
                        var toSettings = new TTo();

                        if (schemaConvertFunc(fromSettings, toSettings))
                        {
                            loggerService.Debug($"Attempting to write new settings...");

                            // Creating the container first lets the migration write into a target
                            // container that does not exist yet.
                            if (!adServices.ExistsByPath(toContainer.LdapQuery))
                            {
                                adServices.Create(toContainer.LdapQuery);
                            }

                            adServices.WriteProperty(toContainer.LdapQuery, toPropertyName, toSettings);

                            loggerService.Debug($"Migrated settings from {typeof(TFrom).Name} in {fromContainer.Path} to {typeof(TTo).Name} in {toContainer.Path}.");
                            return true;
                        }
                    }
                }

                // Reached for a missing source, a null value or a converter returning false, so
                // all three are logged as having nothing to migrate.
                loggerService.Debug($"Nothing to migrate.");
            }
            catch (Exception ex)
            {
                // An exception from the converter or from any directory call is logged, and the
                // method returns false.
                loggerService.Error(ex, $"Error migrating settings: {ex.Message}");
            }

            return false;
        }

        public bool TryMigrate<T>(AdContainerId fromContainer, string fromPropertyName,
            AdContainerId toContainer, string toPropertyName, Func<T, SelmeRioSharedSettings, bool> schemaConvertFunc)
           where T : class, new()
        {
            return TryMigrate<T, SelmeRioSharedSettings>(
                fromContainer,
                fromPropertyName,
                toContainer,
                toPropertyName,
                schemaConvertFunc);
        }
    }
}
