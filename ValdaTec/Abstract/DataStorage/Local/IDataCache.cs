/*
 * A disposable cache keyed by string, with an optional per-item TimeSpan ttl; GetItem reports a
 * hit through its bool result and out value.
 */
using System;

namespace ValdaTec.Abstract.DataStorage.Local
{
    public interface IDataCache : IDisposable
    {
        bool Disposed { get; }
        T GetItemInsertIfMiss<T>(string key, Func<T> valueFunc, TimeSpan? ttl);
        T GetItemInsertIfMiss<T>(string key, Func<T> valueFunc);
        void SetItem<T>(string key, T value, TimeSpan? ttl);
        void SetItem<T>(string key, T value);
        bool GetItem<T>(string key, out T value);
        bool RemoveItem(string key);
        void RemoveAll();
    }
}
