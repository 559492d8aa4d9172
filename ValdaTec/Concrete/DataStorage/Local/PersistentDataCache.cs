namespace ValdaTec.Concrete.DataStorage.Local
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using ValdaTec.Abstract;
    using ValdaTec.Abstract.DataStorage.Local;
    using ValdaTec.Abstract.DotNetFramework;

    /// <inheritdoc />
    public class PersistentDataCache : DataCache
    {
        /// <summary>
        /// Header that exists at the beginning of all cache files
        /// </summary>
        private const string CacheFileHeader = "E4ADCACHE";

        /// <summary>
        /// Version 1 of the file format
        /// </summary>
        private const int CacheFileFormatVersion1 = 1;

        /// <summary>
        /// Current version of the file format
        /// </summary>
        private const int CacheFileFormatVersionCurrent = CacheFileFormatVersion1;

        /// <summary>
        /// Name of the client cache filename
        /// </summary>
        private const string ClientCacheFilename = "ClientCache.dat";

        /// <summary>
        /// Dir path that's lazy loaded upon first request
        /// </summary>
        private static string cacheDir;

        /// <summary>
        /// Provides file system operations
        /// </summary>
        private readonly IFileOperations fileOperations;

        /// <summary>
        /// Initializes a new instance of the <see cref="PersistentDataCache"/> class.
        /// </summary>
        /// <param name="itemFactory">Factory to create cache items</param>
        /// <param name="fileOperations">Allows for performing file system operations</param>
        /// <param name="logger">Logging instance</param>
        public PersistentDataCache(Func<string, IDataCacheItem> itemFactory, ILoggerService logger, IFileOperations fileOperations)
            : base(itemFactory, logger)
        {
            this.fileOperations = fileOperations;
        }

        /// <summary>
        /// Gets the Client cache filename.
        /// </summary>
        /// <returns>Full path for the cache file.</returns>
        public static string GetCacheFilename()
        {
            // Static so the path resolves without an instance. Every instance reads and writes the
            // same file.
            return Path.Combine(GetCacheDir(), ClientCacheFilename);
        }

        /// <inheritdoc />
        protected override void InitializeCache()
        {
            base.InitializeCache();

            var filename = GetCacheFilename();
            // A missing file means an empty cache, not an error.
            if (!this.fileOperations.FileExists(filename))
            {
                return;
            }

            using (var fileStream = this.fileOperations.OpenFile(filename, FileMode.Open, FileAccess.Read))
            using (var binReader = new BinaryReader(fileStream, Encoding.UTF8))
            {
                // header
                var headerBytes = binReader.ReadBytes(CacheFileHeader.Length);
                var header = Encoding.UTF8.GetString(headerBytes);
                // The header is plain ASCII, so its character count equals its byte count. On a
                // mismatch nothing is loaded.
                if (!string.Equals(header, CacheFileHeader))
                {
                    // bad file
                    return;
                }

                // version
                var version = binReader.ReadInt32();
                // An unknown version loads nothing. The file stays as it is until the next persist
                // overwrites it.
                switch (version)
                {
                    case CacheFileFormatVersion1:
                        this.ReadCacheVersion1(binReader);
                        break;
                }
            }
        }

        /// <inheritdoc />
        protected override void PersistCacheIfNecessary()
        {
            Utilities.WriteClientEventToWinAppLog(this.GetType().Name + ".PersistCacheIfNecessary override", null);
            try
            {
                // create the folder if necessary
                var folder = GetCacheDir();
                if (!this.fileOperations.DirectoryExists(folder))
                {
                    this.fileOperations.CreateDirectory(folder);
                }

                // then write the file
                var filename = GetCacheFilename();
                // FileMode.Create truncates any existing file, so the file mirrors the current
                // Items. With no items it still gets the header and version.
                using (var fileStream = this.fileOperations.OpenFile(filename, FileMode.Create, FileAccess.Write))
                using (var binWriter = new BinaryWriter(fileStream, Encoding.UTF8))
                {
                    // file header
                    var headerBytes = Encoding.UTF8.GetBytes(CacheFileHeader);
                    binWriter.Write(headerBytes);

                    // file version
                    binWriter.Write(CacheFileFormatVersionCurrent);

                    // items
                    foreach (var kvp in this.Items)
                    {
                        // Each state byte is XORed with 66. XOR undoes itself, so
                        // ReadCacheVersion1 applies the same constant: 0x01 is written as 0x43 and
                        // read back as 0x01.
                        var obfuscatedState = kvp.Value.WriteState().Select(x => (byte)(x ^ 66)).ToArray();
                        // An empty state means WriteState failed, and such items are left out of
                        // the file.
                        if (obfuscatedState.Length > 0)
                        {
                            // Key bytes are XORed with 255, which flips every bit: 'A' (0x41) is
                            // written as 0xBE.
                            var obfuscatedKey = Encoding.UTF8.GetBytes(kvp.Value.Key).Select(x => (byte)(x ^ byte.MaxValue)).ToArray();
                            // Record layout: Int32 key length, key bytes, Int32 state length,
                            // state bytes. ReadCacheVersion1 expects the same order.
                            binWriter.Write(obfuscatedKey.Length);
                            binWriter.Write(obfuscatedKey);
                            binWriter.Write(obfuscatedState.Length);
                            binWriter.Write(obfuscatedState);
                        }
                    }

                    binWriter.Flush();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged here and not rethrown, so the caller's warning path never sees
                // write failures.
                Utilities.WriteClientEventToWinAppLog(ex.ToString(), null);
            }
        }

        /// <summary>
        /// Read version 1 cache from stream
        /// </summary>
        /// <param name="reader">BinaryReader on the opened cache file stream</param>
        private void ReadCacheVersion1(BinaryReader reader)
        {
            // Records are read until the end of the stream. A truncated final record throws out of
            // InitializeCache and keeps the items already added.
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                // key
                var keyLength = reader.ReadInt32();
                var deobfuscatedKey = reader.ReadBytes(keyLength).Select(x => (byte)(x ^ byte.MaxValue)).ToArray();
                var key = Encoding.UTF8.GetString(deobfuscatedKey);

                // value
                var stateLength = reader.ReadInt32();
                var deobfuscatedValue = reader.ReadBytes(stateLength).Select(x => (byte)(x ^ 66)).ToArray();

                // build item
                var item = this.ItemFactory.Invoke(key);
                // A rejected state drops only that record, and loading continues with the next
                // one.
                if (item.ReadState(deobfuscatedValue))
                {
                    // Add throws on a duplicate key under the case-insensitive comparer, which
                    // ends the load.
                    this.Items.Add(key, item);
                }
                else
                {
                    // couldn't import, discard
                    item.Dispose();
                }
            }
        }

        /// <summary>
        /// Gets the path to the cache
        /// </summary>
        /// <returns>Full path</returns>
        private static string GetCacheDir()
        {
            // Resolved once and cached for the process. CommonApplicationData is machine-wide, so
            // every user on the machine shares one cache file.
            if (string.IsNullOrWhiteSpace(cacheDir))
            {
                cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garsavia", "Garsavia for Active Directory Client", "Cache");
            }

            return cacheDir;
        }
    }
}
