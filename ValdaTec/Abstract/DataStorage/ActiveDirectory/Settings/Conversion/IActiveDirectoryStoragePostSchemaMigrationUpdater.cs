/*
 * Update receives the shared settings plus the source and target schema version numbers as ints.
 */
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.Conversion
{
    public interface IActiveDirectoryStoragePostSchemaMigrationUpdater
    {
        void Update(SelmeRioSharedSettings settings, int fromSchemaVersion, int toSchemaVersion);
    }
}
