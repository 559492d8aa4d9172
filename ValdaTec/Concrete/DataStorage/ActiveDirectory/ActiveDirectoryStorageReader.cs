/*
 * Reads properties and child names from one directory entry at a time, opened from an LDAP query
 * through the injected factory. The reader keeps a simple state: Open needs it closed, Read and
 * GetChildren need it open, and Close disposes the entry and clears it. Dispose closes only when
 * the reader is still open, so callers can call Close explicitly inside a using block.
 */
using ValdaTec.Abstract.DataStorage.ActiveDirectory;
using ValdaTec.Abstract.DotNetFramework;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory
{
    public class ActiveDirectoryStorageReader : IActiveDirectoryStorageReader
    {
        private readonly IDirectoryEntryFactory directoryEntryFactory;

        private IDirectoryEntry container;

        public ActiveDirectoryStorageReader(IDirectoryEntryFactory directoryEntryFactory)
        {
            this.directoryEntryFactory = directoryEntryFactory;
        }

        public bool IsOpen { get { return this.container != null; } }

        public void Close()
        {
            if (!this.IsOpen)
            { throw new InvalidOperationException("Reader must be open in order to Close."); }
            this.container.Dispose();
            this.container = null;
        }

        public void Dispose()
        {
            if (this.IsOpen)
            { this.Close(); }
        }

        public IEnumerable<string> GetChildren(IManualResetEvent cancelEvent)
        {
            return this.GetChildren("container", cancelEvent);
        }

        public IEnumerable<string> GetChildren(string schemaClass, IManualResetEvent cancelEvent)
        {
            if (!this.IsOpen)
            { throw new InvalidOperationException("Reader must be open in order to Read."); }
            // Names starting with "DEL-" are dropped from the child list. The filter is lazy, so
            // it runs as the caller enumerates.
            return this.container.Children.GetNames(schemaClass, cancelEvent).Where(x => !x.StartsWith("DEL-"));
        }

        public void Open(string ldapQuery)
        {
            if (this.IsOpen)
            { throw new InvalidOperationException("Reader must be closed in order to Open."); }
            this.container = this.directoryEntryFactory.Create(ldapQuery);
        }

        public string Read(string propertyName)
        {
            if (!this.IsOpen)
            { throw new InvalidOperationException("Reader must be open in order to Read."); }
            if (this.container.Properties.Contains(propertyName))
            { return this.container.Properties[propertyName].ToString(); }
            return null;
        }

        public T Read<T>(string propertyName) where T : class
        {
            string data = this.Read(propertyName);
            // Null, empty or whitespace-only values give null and never reach the JSON
            // deserializer; other text is parsed with the shared serializer settings.
            if (!String.IsNullOrWhiteSpace(data))
            { return JsonConvert.DeserializeObject<T>(data, JsonHelpers.GetSerializerSettings()); }
            return null;
        }
    }

}
