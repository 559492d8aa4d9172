using System.Collections.Generic;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ValdaTec.Abstract.DataStorage.ActiveDirectory
{
    /// <summary>
    /// Container-based storage of product data in Active Directory (ADSI).
    /// </summary>
    public interface IActiveDirectoryStorage
    {
        void Create(ContainerIdentifier containerId);
        void CreateDynamic(ContainerIdentifier containerId);
        void Delete(ContainerIdentifier containerId);
        void DeleteDynamic(ContainerIdentifier containerId);
        void DeleteSubContainers(ContainerIdentifier containerId);
        void DeleteSubContainersDynamic(ContainerIdentifier containerId);
        IEnumerable<ContainerIdentifier> GetSubContainers(ContainerIdentifier containerId, IManualResetEvent cancelEvent = null);
        IEnumerable<ContainerIdentifier> GetSubContainers(ContainerIdentifier containerId, string childSchemaClass, IManualResetEvent cancelEvent = null);
        string Read(ContainerIdentifier containerId, string propertyName);
        T Read<T>(ContainerIdentifier containerId, string propertyName) where T : class;
        void Write(ContainerIdentifier containerId, string propertyName, string data);
        void Write<T>(ContainerIdentifier containerId, string propertyName, T data) where T : class;
    }
}
