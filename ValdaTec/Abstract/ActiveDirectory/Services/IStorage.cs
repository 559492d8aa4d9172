using System;

namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    /// <summary>
    /// Provides convenient methods for writing to AD data storage container
    /// </summary>
    public interface IAdStorageWriter : IDisposable
    {
        /// <summary>
        /// Same lifecycle as the reader: Open a container before Write. Create, CreateDynamic and
        /// Delete take their own path instead.
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// Opens the container based on the LDAP query (path) of the container entry
        /// </summary>
        /// <param name="ldapQuery">LDAP query (path) of the container to be written</param>
        void Open(string ldapQuery);

        void Close();

        void Create(string ldapQuery);
        void CreateDynamic(string ldapQuery);
        void Delete(string ldapQuery);

        /// <summary>
        /// Overwrites the stored raw data for the specified property the opened container
        /// </summary>
        /// <param name="propertyName">Name of property to write data to</param>
        /// <param name="data">Raw data string to write</param>
        void Write(string propertyName, string data);

        /// <summary>
        /// Overwrites the stored object at the opened container
        /// </summary>
        /// <typeparam name="T">Type of object to write</typeparam>
        /// <param name="propertyName">Name of property to write data to</param>
        /// <param name="data">Object being written</param>
        void Write<T>(string propertyName, T data) where T : class;
    }
}
