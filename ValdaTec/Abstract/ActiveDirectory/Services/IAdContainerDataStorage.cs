/*
 * Declares container-based storage in the directory, addressed by LDAP path strings. It covers
 * allocating and releasing containers, either per server id or by exact path. It also covers
 * creating and deleting containers, listing their children, and reading or writing raw strings or
 * typed objects on them. Every child-listing method takes an optional cancel event that defaults
 * to null.
 */
using System.Collections.Generic;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    public interface IAdContainerDataStorage
    {       
        void AllocateSpecifiedContainer(string ldapPath);
        void ReleaseSpecifiedContainer(string ldapPath);
        void ReleaseSpecifiedContainerChildren(string ldapPath);

        /// <summary>
        /// Allocates one container under the parent for the given server and returns a string
        /// identifying it. The plural form takes a count and returns an enumerable of such strings.
        /// </summary>
        string AllocateContainer(string parentLdapPath, string serverId);
        IEnumerable<string> AllocateContainers(string parentLdapPath, string serverId, int count);
        
        void ReleaseContainer(string ldapPath);
        void ReleaseChildContainers(string parentLdapPath, string creatorServerId);        
        void ReleaseAllChildContainers(string parentLdapPath);
        
        void Create(string ldapPath);        
        void CreateDynamic(string ldapPath);        
        void Delete(string ldapPath);        
        void DeleteChildren(string ldapPath);

        /// <summary>
        /// Each listing method has an overload with a childSchemaClass argument and one without it.
        /// </summary>
        IEnumerable<string> GetFreeChildren(string ldapPath, string creatorServerId, IManualResetEvent cancelEvent = null);
        IEnumerable<string> GetFreeChildren(string ldapPath, string creatorServerId, string childSchemaClass, IManualResetEvent cancelEvent = null);
        IEnumerable<string> GetChildren(string ldapPath, IManualResetEvent cancelEvent = null);
        IEnumerable<string> GetChildren(string ldapPath, string childSchemaClass, IManualResetEvent cancelEvent = null);
        IEnumerable<string> GetChildrenCreatedByServer(string ldapPath, string creatorServerId, IManualResetEvent cancelEvent = null);
        IEnumerable<string> GetChildrenCreatedByServer(string ldapPath, string creatorServerId, string childSchemaClass, IManualResetEvent cancelEvent = null);
        
        /// <summary>
        /// Raw access has overloads with and without a property name.
        /// </summary>
        string ReadRaw(string ldapPath, string propertyName);
        string ReadRaw(string ldapPath);
        void WriteRaw(string ldapPath, string propertyName, string data);
        void WriteRaw(string ldapPath, string data);        
        /// <summary>
        /// The typed read and write methods are constrained to reference types, so null is a
        /// possible value of T.
        /// </summary>
        T Read<T>(string ldapPath) where T : class;
        T ReadProperty<T>(string ldapPath, string propertyName) where T : class;
        T TryRead<T>(string ldapPath) where T : class;
        T TryReadProperty<T>(string ldapPath, string propertyName) where T : class;
        void Write<T>(string ldapPath, T data) where T : class;
        void WriteProperty<T>(string ldapPath, string propertyName, T data) where T : class;
    }
}
