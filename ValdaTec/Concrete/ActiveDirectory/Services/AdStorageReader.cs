using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DotNetFramework;
using Newtonsoft.Json;

namespace ValdaTec.Concrete.ActiveDirectory.Services
{
    /// <summary>
    /// Provides convenient methods for reading from AD data storage container
    /// </summary>
    public class AdStorageReader : IAdStorageReader
    {
        private readonly IDirectoryEntryFactory directoryEntryFactory;
        /// <summary>
        /// Null means closed. IsOpen is derived from this field, so Close must reset it.
        /// </summary>
        private IDirectoryEntry container;

        /// <summary>
        /// Only stores the factory; no directory entry is created until Open.
        /// </summary>
        public AdStorageReader(IDirectoryEntryFactory directoryEntryFactory)
        {
            this.directoryEntryFactory = directoryEntryFactory;
        }

        #region IAdStorageReader implementation

        public bool IsOpen => container != null;

        public void Close()
        {
            // Strict, so a second Close throws. Dispose checks IsOpen first for this reason.
            if (!IsOpen)
                throw new InvalidOperationException("Reader must be open in order to Close.");

            container.Dispose();
            // Clearing the field makes IsOpen false and allows the reader to be reopened.
            container = null;
        }

        public IEnumerable<string> GetChildren(string schemaClass, IManualResetEvent cancelEvent)
        {
            if (!IsOpen)
                throw new InvalidOperationException("Reader must be open in order to Read.");

            // Hides free containers, whose names start with FREE-. The Where filter runs only when
            // the result is enumerated.
            return container.Children
                .GetNames(schemaClass, cancelEvent)
                .Where(x => !x.StartsWith("FREE-"));
        }

        public IEnumerable<string> GetChildrenCreatedByServer(string creatorServerId, string schemaClass, IManualResetEvent cancelEvent)
        {
            if (!IsOpen)
                throw new InvalidOperationException("Reader must be open in order to Read.");

            // For creatorServerId "A", "A-01" matches, but "FREE-A-01" does not.
            return container.Children
                .GetNames(schemaClass, cancelEvent)
                .Where(x => !x.StartsWith("FREE-") && x.StartsWith($"{creatorServerId}-"));
        }

        public IEnumerable<string> GetFreeChildren(string creatorServerId, string schemaClass, IManualResetEvent cancelEvent)
        {
            if (!IsOpen)
                throw new InvalidOperationException("Reader must be open in order to Read.");

            // Free containers are named FREE-{creatorServerId}-..., e.g. "FREE-A-01" for server
            // "A".
            return container.Children
                .GetNames(schemaClass, cancelEvent)
                .Where(x => x.StartsWith($"FREE-{creatorServerId}-"));
        }

        /// <summary>
        /// Opens the container based on the LDAP query (path) of the container entry
        /// </summary>
        /// <param name="ldapQuery">LDAP query (path) of the container to be read</param>
        public void Open(string ldapQuery)
        {
            // Reopening would overwrite the current entry without disposing it, so the reader must
            // be closed first.
            if (IsOpen)
                throw new InvalidOperationException("Reader must be closed in order to Open.");

            container = directoryEntryFactory.Create(ldapQuery);
        }

        /// <summary>
        /// Read the raw data from the property of the opened container 
        /// </summary>
        /// <param name="propertyName">Name of property to read data from</param>
        /// <returns>String, null if property has no data</returns>
        public string Read(string propertyName)
        {
            if (!IsOpen)
                throw new InvalidOperationException("Reader must be open in order to Read.");

            // A missing property gives null instead of an exception. Errors raised by the
            // directory itself still propagate.
            if (container.Properties.Contains(propertyName))
            {                
                return container.Properties[propertyName].ToString();
            }

            return null;
        }

        /// <summary>
        /// Read the raw data from the property of the opened container, but will not throw
        /// exception if data does not exist
        /// </summary>
        /// <param name="propertyName">Name of property to read data from</param>
        /// <returns>String, null if property has no data</returns>
        public string TryRead(string propertyName)
        {
            try
            {
                return Read(propertyName);
            }
            catch (Exception ex)
            {
                // Only errors whose reason is DoesNotExist become null. Any other exception is
                // rethrown with its original stack.
                if (ex.GetAdAccessErrorReason() != ValdaTec.Models.ActiveDirectory.AdObjectAccessErrorReason.DoesNotExist)
                    throw;
            }

            return null;
        }

        /// <summary>
        /// Reads the deserialized object stored at the opened container
        /// </summary>
        /// <typeparam name="T">Type of object to read</typeparam>
        /// <param name="propertyName">Name of property to read data from</param>
        /// <returns>Object of specified type, null if property has no data</returns>
        public T Read<T>(string propertyName) where T : class
        {
            string data = Read(propertyName);

            // Empty or whitespace-only data counts as no value, so deserialization is skipped and
            // null is returned.
            if (!string.IsNullOrWhiteSpace(data))
            {
                return JsonConvert.DeserializeObject<T>(data, JsonHelpers.GetSerializerSettings());
            }

            return null;
        }

        /// <summary>
        /// Reads the deserialized object stored at the specified container, will not throw
        /// an exception if the property does not exist
        /// </summary>
        /// <typeparam name="T">Type of object to read</typeparam>
        /// <param name="propertyName">Name of property to read data from</param>
        /// <returns>Object of specified type, null if property has no data</returns>
        public T TryRead<T>(string propertyName) where T : class
        {
            // Same as Read<T>, except that an object that does not exist gives null instead of
            // throwing.
            string data = TryRead(propertyName);

            if (!string.IsNullOrWhiteSpace(data))
            {
                return JsonConvert.DeserializeObject<T>(data, JsonHelpers.GetSerializerSettings());
            }

            return null;
        }

        public void Dispose()
        {
            // Guarded so that Dispose can run repeatedly, or on a reader that was never opened,
            // without throwing.
            if (IsOpen)
                Close();
        }

        #endregion IAdStorageReader implementation
    }
}
