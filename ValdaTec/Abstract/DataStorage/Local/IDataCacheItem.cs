/*
 * A single cache entry with a key, an expiry flag, a typed value and byte-array state; ReadState
 * reports success as a bool.
 */
using System;

namespace ValdaTec.Abstract.DataStorage.Local
{
    // Used by different cache implementations
    public interface IDataCacheItem : IDisposable
    {
        string Key { get; }
        bool Expired { get; }
        void SetValue<T>(T newValue, TimeSpan? newTtl);
        T GetValue<T>();

        byte[] WriteState();
        bool ReadState(byte[] state);
    }
}
