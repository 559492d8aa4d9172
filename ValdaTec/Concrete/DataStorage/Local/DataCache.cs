namespace ValdaTec.Concrete.DataStorage.Local
{
    using System;
    using System.Collections.Generic;
    using ValdaTec.Abstract;
    using ValdaTec.Abstract.DataStorage.Local;
    using ValdaTec.Models;

    // NOTE FOR IMPLEMENTORS
    // how to properly implement the dispose pattern - https://msdn.microsoft.com/en-us/library/b1yfkh5e(v=vs.90).aspx

    /// <inheritdoc />
    public class DataCache : IDataCache, IDisposable
    {
        /// <summary>
        /// Flag to indicate whether the cache has been initialized
        /// </summary>
        private bool cacheInitialized;

        /// <summary>
        /// Sync around all read/write/enumerate operations
        /// </summary>
        private readonly object syncObj = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="DataCache"/> class.
        /// </summary>
        /// <param name="itemFactory">Factory to create cache items</param>
        /// <param name="logger">Logging instance</param>
        public DataCache(Func<string, IDataCacheItem> itemFactory, ILoggerService logger)
        {
            this.ItemFactory = itemFactory;
            this.Logger = logger;
            // Keys compare case-insensitively under the current culture, so "Key" and "KEY"
            // address the same item instead of adding a second entry.
            this.Items = new Dictionary<string, IDataCacheItem>(StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="DataCache"/> class.
        /// </summary>
        ~DataCache()
        {
            // The finalizer passes false, so nothing is persisted and the items are not disposed
            // on this path.
            this.PerformDispose(false);
        }

        /// <inheritdoc />
        public bool Disposed { get; private set; }

        /// <summary>
        /// Gets a dictionary containing the cached items
        /// </summary>
        protected Dictionary<string, IDataCacheItem> Items { get; }

        /// <summary>
        /// Gets a factory that can be used to set cache items
        /// </summary>
        protected Func<string, IDataCacheItem> ItemFactory { get; }

        /// <summary>
        /// Gets a logger to use for logging
        /// </summary>
        protected ILoggerService Logger { get; }

        /// <inheritdoc />
        public void Dispose()
        {
            // After an explicit Dispose the finalizer must not run a second cleanup.
            GC.SuppressFinalize(this);
            // The lock is reentrant, so RemoveAll reached through PerformDispose can take it again
            // on the same thread.
            lock (this.syncObj)
            {
                this.PerformDispose(true);
            }
        }

        /// <inheritdoc />
        public T GetItemInsertIfMiss<T>(string key, Func<T> valueFunc, TimeSpan? ttl)
        {
            lock (this.syncObj)
            {
                // Every public entry point initializes first, so a subclass can load stored items
                // on first use rather than in the constructor.
                this.EnsureCacheInitialized();

                // try to read item
                if (this.GetItem(key, out T value))
                {
                    // cache HIT!
                    return value;
                }

                // cache MISS
                value = valueFunc.Invoke();

                // GetItem above has already removed an expired entry, so the key is absent here
                // and Add does not throw. If valueFunc throws, nothing is stored and the exception
                // reaches the caller.
                var item = this.ItemFactory.Invoke(key);
                this.Items.Add(key, item);

                item.SetValue(value, ttl);

                this.Logger.Debug(LogEventCategory.Persistence, LogEventFunctionalArea.Caching, key + " added to cache - cache MISS.");

                return value;
            }
        }

        /// <inheritdoc />
        public T GetItemInsertIfMiss<T>(string key, Func<T> valueFunc)
        {
            return this.GetItemInsertIfMiss(key, valueFunc, null);
        }

        /// <inheritdoc />
        public void SetItem<T>(string key, T value, TimeSpan? ttl)
        {
            lock (this.syncObj)
            {
                this.EnsureCacheInitialized();

                // An existing item is overwritten in place, which also restarts its TTL; the
                // disposable type check runs only when the key is new.
                if (!this.Items.TryGetValue(key, out var item))
                {
                    // ensure not disposable because type will be lost once stored in state ram/disk
                    this.ThrowIfDisposableType(typeof(T));

                    // good to cache, create a new item
                    item = this.ItemFactory.Invoke(key);
                    this.Items.Add(key, item);
                }

                item.SetValue(value, ttl);
            }
        }

        /// <inheritdoc />
        public void SetItem<T>(string key, T value)
        {
            this.SetItem(key, value, null);
        }

        /// <inheritdoc />
        public bool GetItem<T>(string key, out T value)
        {
            lock (this.syncObj)
            {
                this.EnsureCacheInitialized();

                // try to get value, assume failure
                this.Items.TryGetValue(key, out var item);

                // check the expiration
                if (item?.Expired == true)
                {
                    // Expiry is checked only on read, so an expired item stays in Items, and is
                    // persisted with the others, until someone looks it up.
                    item.Dispose();
                    this.Items.Remove(key);

                    this.Logger.Debug(LogEventCategory.Persistence, LogEventFunctionalArea.Caching, key + " evicted from cache - TTL expired.");

                    value = default(T);
                    return false;
                }

                if (item != null)
                {
                    // all good
                    value = item.GetValue<T>();
                    // This is true even when the item cannot convert its value to T; in that case
                    // the item yields default(T).
                    return true;
                }
            }

            // not stored
            value = default(T);
            return false;
        }

        /// <inheritdoc />
        public bool RemoveItem(string key)
        {
            lock (this.syncObj)
            {
                this.EnsureCacheInitialized();

                bool removed;
                // An unknown key returns false rather than throwing.
                if (this.Items.TryGetValue(key, out var item))
                {
                    this.Items.Remove(key);
                    item.Dispose();

                    removed = true;
                }
                else
                {
                    removed = false;
                }

                return removed;
            }
        }

        /// <inheritdoc />
        public void RemoveAll()
        {
            lock (this.syncObj)
            {
                this.EnsureCacheInitialized();

                // Items are disposed first and the dictionary is cleared after the loop, because
                // clearing inside it would invalidate the enumeration.
                foreach (var item in this.Items.Values)
                {
                    item.Dispose();
                }

                this.Items.Clear();
            }
        }

        /// <summary>
        /// Dispose unmanaged and managed resources
        /// </summary>
        /// <param name="disposing">Whether to release managed resources</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only explicit disposal clears the items. RemoveAll takes the lock, which is already
            // held when this is called from Dispose().
            if (disposing)
            {
                this.RemoveAll();
            }
        }

        /// <summary>
        /// Initialize the cache
        /// </summary>
        protected virtual void InitializeCache()
        {
        }

        /// <summary>
        /// Persists the cache if any contained items require it
        /// </summary>
        protected virtual void PersistCacheIfNecessary()
        {
            // The base cache keeps nothing on disk, so there is nothing to persist.
            this.WriteToWindowsEventLog(nameof(this.PersistCacheIfNecessary));
        }

        /// <summary>
        /// Performs the dispose operation once
        /// </summary>
        /// <param name="disposing">Whether to release managed resources</param>
        private void PerformDispose(bool disposing)
        {
            this.WriteToWindowsEventLog("PerformDispose", $"Disposed: {this.Disposed}, Disposing: {disposing}");
            this.WriteToWindowsEventLog("PerformDispose", "Stack Trace: " + Environment.StackTrace);

            // Calls after the first one are no-ops.
            if (!this.Disposed)
            {
                if (disposing)
                {
                    // Persistence must run before Dispose(true) below, because that call empties
                    // Items through RemoveAll. In the reverse order the written file would hold no
                    // items.
                    this.WriteToWindowsEventLog("PerformDispose", "Disposing");

                    // managed cleanup
                    this.TryPersistCacheIfNecessary();
                }

                // native cleanup
                this.Dispose(disposing);

                // done
                this.Disposed = true;
            }
        }

        /// <summary>
        /// Ensure cache has been initialized
        /// </summary>
        private void EnsureCacheInitialized()
        {
            // The flag is set even when initialization throws, so a failed load is logged once and
            // never retried. The cache then keeps whatever was loaded before the failure.
            if (!this.cacheInitialized)
            {
                try
                {
                    this.InitializeCache();
                }
                catch (Exception ex)
                {
                    this.Logger.Warn(LogEventCategory.Persistence, LogEventFunctionalArea.Caching, "Failed to initialize cache: " + ex.Message);
                }

                this.cacheInitialized = true;
            }
        }

        /// <summary>
        /// Try to persist the cache if needed
        /// </summary>
        private void TryPersistCacheIfNecessary()
        {
            this.WriteToWindowsEventLog(nameof(this.TryPersistCacheIfNecessary), "Enter");

            // Failures are swallowed so that disposal still clears the items and sets Disposed.
            try
            {
                this.WriteToWindowsEventLog(nameof(this.TryPersistCacheIfNecessary));

                this.PersistCacheIfNecessary();
            }
            catch (Exception ex)
            {
                this.Logger.Warn(LogEventCategory.Persistence, LogEventFunctionalArea.Caching, "Failed to persist cache: " + ex.Message);
                this.WriteToWindowsEventLog(nameof(this.TryPersistCacheIfNecessary), ex.ToString());
            }

            this.WriteToWindowsEventLog(nameof(this.TryPersistCacheIfNecessary), "Exit");
        }

        /// <summary>
        /// Throws if the type supports IDisposable
        /// </summary>
        /// <param name="type">Type to check</param>
        private void ThrowIfDisposableType(Type type)
        {
            // Checks the declared type T by interface name, not the runtime type of the value.
            if (type.GetInterface("IDisposable") != null)
            {
                throw new ApplicationException(type.Name + " is disposable and cannot be cached.");
            }
        }

        /// <summary>
        /// Hook for low level diagnostic messages; writes nothing in this build.
        /// </summary>
        /// <param name="methodName">The name of the method in which this method is called</param>
        /// <param name="message">Message that methodName wants to report</param>
        private void WriteToWindowsEventLog(string methodName, string message = "")
        {
        }
    }
}
