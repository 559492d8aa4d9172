using System;
using System.Collections.Generic;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    /// <summary>
    /// Provides convenient methods for reading from AD data storage container
    /// </summary>
    public interface IAdStorageReader : IDisposable
    {
        /// <summary>
        /// True between Open and Close. AdStorageReader throws InvalidOperationException for calls
        /// made in the wrong state.
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// In AdStorageReader these exclude names starting with FREE-, while GetFreeChildren
        /// returns only FREE-{creatorServerId}- names.
        /// </summary>
        IEnumerable<string> GetChildren(string schemaClass, IManualResetEvent cancelEvent);
        IEnumerable<string> GetChildrenCreatedByServer(string creatorServerId, string schemaClass, IManualResetEvent cancelEvent);
        IEnumerable<string> GetFreeChildren(string creatorServerId, string schemaClass, IManualResetEvent cancelEvent);

        /// <summary>
        /// Opens the container based on the LDAP query (path) of the container entry
        /// </summary>
        /// <param name="ldapQuery">LDAP query (path) of the container to be read</param>
        void Open(string ldapQuery);

        /// <summary>
        /// AdStorageReader throws if Close is called on an unopened reader. Dispose closes only
        /// when open, so use Dispose for unconditional cleanup.
        /// </summary>
        void Close();

        /// <summary>
        /// Read the raw data from the property of the opened container 
        /// </summary>
        /// <param name="propertyName">Name of property to read data from</param>
        /// <returns>String, null if property has no data</returns>
        string Read(string propertyName);

        /// <summary>
        /// Reads the deserialized object stored at the opened container
        /// </summary>
        /// <typeparam name="T">Type of object to read</typeparam>
        /// <param name="propertyName">Name of property to read data from</param>
        /// <returns>Object of specified type, null if property has no data</returns>
        T Read<T>(string propertyName) where T : class;

        /// <summary>
        /// Read the raw data from the property of the opened container, but will not throw
        /// exception if data does not exist
        /// </summary>
        /// <param name="propertyName">Name of property to read data from</param>
        /// <returns>String, null if property has no data</returns>
        string TryRead(string propertyName);

        /// <summary>
        /// Reads the deserialized object stored at the specified container, will not throw
        /// an exception if the property does not exist
        /// </summary>
        /// <typeparam name="T">Type of object to read</typeparam>
        /// <param name="propertyName">Name of property to read data from</param>
        /// <returns>Object of specified type, null if property has no data</returns>
        T TryRead<T>(string propertyName) where T : class;
    }
}
