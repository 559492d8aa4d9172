using System;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.Conversion
{
    /// <summary>
    /// Migration runs in pieces. Down-level JSON stays in one AD property while up-level JSON goes
    /// to another, so both exist until the old one is deleted. The callback receives a down-level
    /// object and a target object and returns bool. Because the target is passed in rather than
    /// returned, the callback fills it. The new() constraints let the migrator construct instances
    /// of these types. The second overload fixes the target type to SelmeRioSharedSettings. Its
    /// summary requires toContainer and toPropertyName to equal the configuration container and
    /// property name. Both overloads report their outcome only as a bool.
    /// </summary>
    public interface IActiveDirectorySettingsMigrator
    {
        /// <summary>
        ///     Attempts to detect and perform a migration that is stored in AD.
        ///     Security domain migrations are performed in several parts. The easiest way to do the migration in pieces is to
        ///     store
        ///     down-level JSON in one AD property and then create new properties to store the up-level JSON. In the background, we
        ///     can check for down-level objects, migrate
        ///     them to up-level objects, and then store the up-level objects to the new AD property. At that time, the old
        ///     down-level object can be deleted.
        /// </summary>
        /// <typeparam name="TFrom"></typeparam>
        /// <typeparam name="TTo"></typeparam>
        /// <param name="fromContainer">Container from which down-level content will be read.</param>
        /// <param name="fromPropertyName">Name of the AD property containing down-level content.</param>
        /// <param name="toContainer">Container in which up-level content will be saved.</param>
        /// <param name="toPropertyName">Name of the AD property to which up-level content will be saved.</param>
        /// <param name="schemaConvertFunc">Callback to perform the schema conversion for the content being migrated.</param>
        /// <returns></returns>
        bool TryMigrate<TFrom, TTo>(
            AdContainerId fromContainer, string fromPropertyName,
            AdContainerId toContainer, string toPropertyName,
            Func<TFrom, TTo, bool> schemaConvertFunc)
            where TFrom : class, new()
            where TTo : class, new();

        /// <summary>
        ///     Attempts to detect and perform a migration to the current instance of SelmeRioSharedSettings (which supports only
        ///     a limited subset of the newer schema versions).
        ///     Security domain migrations are performed in several parts. The easiest way to do the migration in pieces is to
        ///     store
        ///     down-level JSON in one AD property and then create new properties to store the up-level JSON. In the background, we
        ///     can check for down-level objects, migrate
        ///     them to up-level objects, and then store the up-level objects to the new AD property. At that time, the old
        ///     down-level object can be deleted.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="fromContainer">Container from which down-level content will be read.</param>
        /// <param name="fromPropertyName">Name of the AD property containing down-level content.</param>
        /// <param name="toContainer">
        ///     Container in which up-level content will be saved. This must be the same as the configuration
        ///     container, due to how we must store AD objects per server.
        /// </param>
        /// <param name="toPropertyName">
        ///     Name of the AD property to which up-level content will be saved. This must be the same as
        ///     the configuration property name, due to how we must store AD objects per server.
        /// </param>
        /// <param name="schemaConvertFunc">Callback to perform the schema conversion for the content being migrated.</param>
        /// <returns></returns>
        bool TryMigrate<T>(
            AdContainerId fromContainer, string fromPropertyName,
            AdContainerId toContainer, string toPropertyName,
            Func<T, SelmeRioSharedSettings, bool> schemaConvertFunc)
            where T : class, new();
    }
}
