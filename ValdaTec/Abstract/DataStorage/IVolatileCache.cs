using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;

namespace ValdaTec.Abstract.DataStorage
{
    /// <summary>
    /// Holds the check result until ServerVersions.Clear() is called; the next read rechecks.
    /// </summary>
    public interface IVolatileCache
    {
        /// <summary>
        ///     Caches the result of a remote server check of AD item configuration versions.
        /// </summary>
        ILazyLoadedCachedValue<AdServerVersionCheckResult> ServerVersions { get; }
    }
}
