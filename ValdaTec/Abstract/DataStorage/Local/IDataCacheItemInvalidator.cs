/*
 * Initialize is declared separately, and invalidation is requested for one DN string at a time.
 */
using System;

namespace ValdaTec.Abstract.DataStorage.Local
{
    public interface IDataCacheItemInvalidator : IDisposable
    {
        void Initialize();
        void InvalidateCachedContainerItem(string dn);
    }
}
