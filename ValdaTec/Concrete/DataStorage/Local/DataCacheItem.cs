namespace ValdaTec.Concrete.DataStorage.Local
{
    using System;
    using System.IO;
    using System.Text;
    using ValdaTec.Abstract;
    using ValdaTec.Abstract.DataStorage.Local;
    using ValdaTec.Abstract.DotNetFramework;
    using ValdaTec.Models;

    /// <inheritdoc />
    public class DataCacheItem : IDataCacheItem, IDisposable
    {
        /// <summary>
        /// Version 1 of the cache item format
        /// </summary>
        private const int CacheItemFormatVersion1 = 1;

        /// <summary>
        /// Current version of the cache item format
        /// </summary>
        private const int CacheItemFormatVersionCurrent = CacheItemFormatVersion1;

        /// <summary>
        /// Logging instance
        /// </summary>
        private readonly ILoggerService loggerService;

        /// <summary>
        /// Provides the ability to get the current system time
        /// </summary>
        private readonly IDateTimeProvider dateTimeProvider;

        /// <summary>
        /// Optional TTL
        /// </summary>
        private TimeSpan? ttl;

        /// <summary>
        /// Value
        /// </summary>
        private object value;

        /// <summary>
        /// type of the value in valueAssemblyQualifiedTypeName form
        /// </summary>
        private string valueAssemblyQualifiedTypeName;

        /// <summary>
        /// The timestamp when the item was either first created or set
        /// </summary>
        private DateTime timestamp;

        /// <summary>
        /// Marks the item as disposed
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Thread sync around operations
        /// </summary>
        private readonly object syncObj = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="DataCacheItem"/> class.
        /// </summary>
        /// <param name="loggerService">Logging instance</param>
        /// <param name="dateTimeProvider">Provides the ability to get the current system time</param>
        /// <param name="key">Item key</param>
        public DataCacheItem(ILoggerService loggerService, IDateTimeProvider dateTimeProvider, string key)
        {
            this.loggerService = loggerService;
            this.dateTimeProvider = dateTimeProvider;
            this.Key = key;

            // The timestamp starts at creation, so an item that never had SetValue called still
            // has a defined age.
            this.timestamp = this.dateTimeProvider.UtcNow;
        }

        /// <inheritdoc />
        public string Key { get; }

        /// <inheritdoc />
        public bool Expired => this.ttl.HasValue && this.dateTimeProvider.UtcNow > this.timestamp + this.ttl.Value;

        /// <inheritdoc />
        public void Dispose()
        {
            // This only clears references; the stored value itself is not disposed. Repeated calls
            // are no-ops.
            if (!this.disposed)
            {
                this.value = null;
                this.valueAssemblyQualifiedTypeName = null;
                this.disposed = true;
            }
        }

        /// <inheritdoc />
        public void SetValue<T>(T newValue, TimeSpan? newTtl)
        {
            lock (this.syncObj)
            {
                this.value = newValue;
                var valueType = typeof(T);
                // The type name of T, not of the runtime value, is kept. GetValue and ReadState
                // rebuild the value as that type.
                this.valueAssemblyQualifiedTypeName = valueType.AssemblyQualifiedName;
                this.ttl = newTtl;

                // Setting a value restarts the TTL. Set at 10:00 with a 5 minute TTL, the item
                // reports Expired only after 10:05, strictly later. A null TTL never expires.
                this.timestamp = this.dateTimeProvider.UtcNow;
            }
        }

        /// <inheritdoc />
        public T GetValue<T>()
        {
            lock (this.syncObj)
            {
                // cast by deserializing - it's a bit slow, but the values in this datastore are expected to expire
                // and get refreshed, so the data does not have to be live
                try
                {
                    // The round trip through bytes converts the stored value to T by its recorded
                    // type name. Any failure is logged and default(T) is returned instead of
                    // throwing.
                    var bytes = Utilities.ObjectToBytes(this.value);
                    return (T)Utilities.BytesToObject(bytes, this.valueAssemblyQualifiedTypeName);
                }
                catch (Exception ex)
                {
                    this.loggerService.Warn(LogEventCategory.Persistence, LogEventFunctionalArea.Caching, "Cache value " + this.Key + " cannot be cast from " + this.valueAssemblyQualifiedTypeName + " to " + typeof(T).Name + ". Details: " + ex.Message);
                }

                return default(T);
            }
        }

        /// <inheritdoc />
        public byte[] WriteState()
        {
            lock (this.syncObj)
            {
                try
                {
                    using (var memStream = new MemoryStream())
                    using (var binWriter = new BinaryWriter(memStream, Encoding.UTF8))
                    {
                        // write version if adding new key fields
                        binWriter.Write(CacheItemFormatVersionCurrent);

                        // key is not serialized, is owned by the container

                        // value
                        binWriter.Write(this.valueAssemblyQualifiedTypeName ?? string.Empty);
                        // Record layout, in order: Int32 format version, length-prefixed UTF-8
                        // type name, Int32 value length and value bytes, Boolean TTL flag, Int64
                        // TTL ticks only when set, Int64 timestamp. ReadStateVersion1 must read
                        // the same order.
                        var valueBytes = Utilities.ObjectToBytes(this.value);
                        binWriter.Write(valueBytes.Length);
                        binWriter.Write(valueBytes);

                        // timeout
                        var isTtlSet = this.ttl.HasValue;
                        binWriter.Write(isTtlSet);
                        if (isTtlSet)
                        {
                            binWriter.Write(this.ttl.Value.Ticks);
                        }

                        // timestamp
                        binWriter.Write(this.timestamp.ToBinary());

                        // ToBinary keeps the DateTimeKind, so the UTC timestamp comes back as UTC.
                        binWriter.Flush();
                        return memStream.ToArray();
                    }
                }
                catch (Exception)
                {
                    // silent fail
                    return new byte[0];
                }
            }
        }

        /// <inheritdoc />
        public bool ReadState(byte[] state)
        {
            lock (this.syncObj)
            {
                // Malformed state throws inside and returns false, possibly after some fields were
                // already overwritten.
                try
                {
                    using (var memStream = new MemoryStream(state))
                    using (var binReader = new BinaryReader(memStream, Encoding.UTF8))
                    {
                        // check version to handle new keys
                        var version = binReader.ReadInt32();
                        switch (version)
                        {
                            // Only the current version is understood. Any other leading Int32
                            // returns false before any field changes.
                            case CacheItemFormatVersionCurrent:
                                return this.ReadStateVersion1(binReader);
                        }

                        // unknown version
                        return false;
                    }
                }
                catch (Exception)
                {
                    // silent fail
                    return false;
                }
            }
        }

        /// <summary>
        /// Read cached state from version 1 format
        /// </summary>
        /// <param name="reader">Binary reader</param>
        /// <returns>Whether state was read successfully</returns>
        private bool ReadStateVersion1(BinaryReader reader)
        {
            // value
            this.valueAssemblyQualifiedTypeName = reader.ReadString();
            // Cleared first, so an empty value, a blank type name or a failed conversion all leave
            // value null and reject the record.
            this.value = null;
            var valueBytesLength = reader.ReadInt32();
            if (valueBytesLength > 0)
            {
                var valueBytes = reader.ReadBytes(valueBytesLength);
                if (!string.IsNullOrWhiteSpace(this.valueAssemblyQualifiedTypeName))
                {
                    this.value = Utilities.BytesToObject(valueBytes, this.valueAssemblyQualifiedTypeName);
                }
            }

            // A null value always rejects the record, so a stored null is never restored.
            if (this.value == null)
            {
                return false;
            }

            // timeout
            this.ttl = null;
            var isTtlSet = reader.ReadBoolean();
            if (isTtlSet)
            {
                this.ttl = TimeSpan.FromTicks(reader.ReadInt64());
            }

            // timestamp
            this.timestamp = DateTime.FromBinary(reader.ReadInt64());

            // The timestamp comes from the saved state, not the current time, so a loaded item
            // keeps its remaining TTL. An item saved long ago may load already expired.
            return true;
        }
    }
}
