/*
 * Keeps an in-memory, thread-safe map of web responses keyed by a hash of the URL, each entry with
 * an expiry time taken from the injected clock. Entries are written with a per-call TTL or a
 * five-minute default and are returned only while unexpired. An entry leaves the map when it is
 * found stale on read, removed by URL, or cleared along with the rest; nothing else removes it.
 */
using ValdaTec.Abstract.Crypto;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.WebComms;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ValdaTec.Concrete.WebComms;

public class WebRequestCache: IWebRequestCache {
    private readonly IDataHasher hasher;
    private readonly IDateTimeProvider dateTimeProvider;
    private readonly ConcurrentDictionary<string, CacheItem> cache;

    public WebRequestCache(
        IDataHasher hasher,
        IDateTimeProvider dateTimeProvider
    ) {
        this.hasher = hasher;
        this.dateTimeProvider = dateTimeProvider;

        this.cache = new ConcurrentDictionary<string, CacheItem>();
    }

    /// <summary>
    /// When the key already exists, its CacheItem is updated in place rather than replaced.
    /// </summary>
    public void AddUpdateCache<T>(string url, T data, TimeSpan? ttl) where T : class {
        var key = this.GetKey(url);

        this.cache.AddOrUpdate(key,
            (k) => new CacheItem(this.GetExpiration(ttl), data),
            (k, item) => {
                item.Expiration = this.GetExpiration(ttl);
                item.Data = data;
                return item;
            }
        );
    }

    /// <summary>
    /// Returns null on a miss or on an expired entry, and an unexpired entry stored as another type
    /// throws. For example, an entry added at time t with a 5-minute TTL is served until t plus 5
    /// minutes and removed on the first read at or after that moment.
    /// </summary>
    public T GetFromCache<T>(string url) where T : class {
        var key = this.GetKey(url);

        if (this.cache.TryGetValue(key, out var value)) {
            if (this.dateTimeProvider.UtcNow < value.Expiration) {
                if (value.Data is T data) {
                    return data;
                } else {
                    throw new Exception("Cache error: Attempted to access " + value.Data.GetType().Name + " as " + typeof(T).Name);
                }
            } else {
                this.RemoveFromCacheInternal(key);
            }
        }

        return default(T);
    }

    public void RemoveFromCache(string url) {
        var key = this.GetKey(url);
        this.RemoveFromCacheInternal(key);
    }

    public void InvalidateCache() {
        this.cache.Clear();
    }

    /// <summary>
    /// Shallow copy: the dictionary is new, but the CacheItems are the live ones, and expired
    /// entries that have not yet been read are included.
    /// </summary>
    public Dictionary<string, CacheItem> ExportCache() {
        var toReturn = this.cache.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        return toReturn;
    }

    private void RemoveFromCacheInternal(string key) {
        this.cache.TryRemove(key, out _);
    }

    /// <summary>
    /// Lowercasing before hashing makes the whole URL case-insensitive, query values included, so
    /// ?id=Ab and ?id=ab share one entry.
    /// </summary>
    private string GetKey(string url) {
        return this.hasher.calcSHA256HashHex(url.ToLower());
    }

    private DateTime GetExpiration(TimeSpan? ttl) {
        var now = this.dateTimeProvider.UtcNow;
        if (ttl != null) return now.Add(ttl.Value);
        else return now.AddMinutes(5);
    }

    /// <summary>
    /// Mutable holder of a stored object and its UTC expiry; AddUpdateCache rewrites both fields
    /// when it updates an entry.
    /// </summary>
    public class CacheItem {
        public DateTime Expiration { get; set; }
        public object Data { get; set; }

        public CacheItem(DateTime expiration, object data) {
            this.Expiration = expiration;
            this.Data = data;
        }
    }

}
