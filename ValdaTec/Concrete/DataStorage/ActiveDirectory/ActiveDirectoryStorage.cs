/*
 * Routes container operations, addressed by ContainerIdentifier, to a new reader or writer from
 * the injected factories and passes each the container's LDAP query. Every call creates its own
 * short-lived reader or writer inside a using block, so no directory entry is kept between calls.
 * Create, delete and property reads and writes go straight through. The sub-container delete
 * methods first list the children through GetSubContainers and then delete them one at a time.
 * Property reads and writes log a trace line with the container's full name before opening.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.ActiveDirectory;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory
{
    public class ActiveDirectoryStorage : IActiveDirectoryStorage
    {
        /// <summary>
        /// These are factories rather than instances, so each operation gets its own reader or
        /// writer and disposes it at the end of its using block.
        /// </summary>
        private readonly Func<IActiveDirectoryStorageReader> readerFactory;
        private readonly Func<IActiveDirectoryStorageWriter> writerFactory;
        private readonly ILoggerService loggerService;

        public ActiveDirectoryStorage(Func<IActiveDirectoryStorageReader> readerFactory, Func<IActiveDirectoryStorageWriter> writerFactory,
            ILoggerService loggerService)
        {
            this.readerFactory = readerFactory;
            this.writerFactory = writerFactory;
            this.loggerService = loggerService;
        }

        public void Create(ContainerIdentifier containerId)
        {
            using (IActiveDirectoryStorageWriter writer = this.writerFactory.Invoke())
            { writer.Create(containerId.Info.ContainerLdapQuery); };
        }

        public void CreateDynamic(ContainerIdentifier containerId)
        {
            using (IActiveDirectoryStorageWriter writer = this.writerFactory.Invoke())
            { writer.CreateDynamic(containerId.Info.ContainerLdapQuery); };
        }

        public void Delete(ContainerIdentifier containerId)
        {
            using (IActiveDirectoryStorageWriter writer = this.writerFactory.Invoke())
            { writer.Delete(containerId.Info.ContainerLdapQuery); };
        }

        public void DeleteDynamic(ContainerIdentifier containerId)
        {
            using (IActiveDirectoryStorageWriter writer = this.writerFactory.Invoke())
            { writer.DeleteDynamic(containerId.Info.ContainerLdapQuery); };
        }

        /// <summary>
        /// Only direct children of the default "container" schema class are listed, and each goes
        /// through Delete, which in the writer also removes that child's descendants.
        /// GetSubContainers is lazy, so each deletion runs while the reader over the parent is
        /// still open.
        /// </summary>
        public void DeleteSubContainers(ContainerIdentifier containerId)
        {
            IEnumerable<ContainerIdentifier> subContainerIds = this.GetSubContainers(containerId);
            foreach (ContainerIdentifier subContainerId in subContainerIds)
            { this.Delete(subContainerId); }
        }

        /// <summary>
        /// Children are still listed with the default "container" schema class, then each is
        /// removed through the dynamic-object delete path.
        /// </summary>
        public void DeleteSubContainersDynamic(ContainerIdentifier containerId)
        {
            IEnumerable<ContainerIdentifier> subContainerIds = this.GetSubContainers(containerId);
            foreach (ContainerIdentifier subContainerId in subContainerIds)
            { this.DeleteDynamic(subContainerId); }
        }

        public IEnumerable<ContainerIdentifier> GetSubContainers(ContainerIdentifier containerId, IManualResetEvent cancelEvent = null)
        {
            return this.GetSubContainers(containerId, "container", cancelEvent);
        }

        /// <summary>
        /// This is an iterator, so nothing is created until the caller enumerates, not even the
        /// reader. Each child name is prepended to the parent's name chain to form its identifier:
        /// a parent chain [b, a] with child c gives [c, b, a]. Close runs only when enumeration
        /// finishes. If the caller stops early, the using block's Dispose closes the reader
        /// instead.
        /// </summary>
        public IEnumerable<ContainerIdentifier> GetSubContainers(ContainerIdentifier containerId, string childSchemaClass, IManualResetEvent cancelEvent = null)
        {
            using (IActiveDirectoryStorageReader reader = this.readerFactory.Invoke())
            {
                reader.Open(containerId.Info.ContainerLdapQuery);
                IEnumerable<string> subContainerNames = reader.GetChildren(childSchemaClass, cancelEvent);
                foreach (string subContainerName in subContainerNames)
                { yield return ContainerIdentifier.FromNameChain(containerId.Info.NameChain.Prepend(subContainerName)); }
                reader.Close();
            };
        }

        public string Read(ContainerIdentifier containerId, string propertyName)
        {
            using (IActiveDirectoryStorageReader reader = this.readerFactory.Invoke())
            {
                this.loggerService.Trace(TraceLoggingCategory.AdAccessTracing, this.GetType().Name + ".Read: " + containerId.Info.ContainerFullName);
                reader.Open(containerId.Info.ContainerLdapQuery);
                string result = reader.Read(propertyName);
                // Closing before the return leaves nothing for the using block's Dispose to do. If
                // Open or Read throws, Dispose closes the reader instead.
                reader.Close();
                return result;
            }
        }

        public T Read<T>(ContainerIdentifier containerId, string propertyName) where T : class
        {
            using (IActiveDirectoryStorageReader reader = this.readerFactory.Invoke())
            {
                this.loggerService.Trace(TraceLoggingCategory.AdAccessTracing, this.GetType().Name + ".Read<" + typeof(T).Name + ">: " + containerId.Info.ContainerFullName);
                reader.Open(containerId.Info.ContainerLdapQuery);
                // Gives null when the property is missing or blank, because the reader's generic
                // Read checks that before deserializing.
                T result = reader.Read<T>(propertyName);
                reader.Close();
                return result;
            }
        }

        public void Write(ContainerIdentifier containerId, string propertyName, string data)
        {
            using (IActiveDirectoryStorageWriter writer = this.writerFactory.Invoke())
            {
                this.loggerService.Trace(TraceLoggingCategory.AdAccessTracing, this.GetType().Name + ".Write: " + containerId.Info.ContainerFullName);
                writer.Open(containerId.Info.ContainerLdapQuery);
                // The writer commits the change itself; Close only releases the entry.
                writer.Write(propertyName, data);
                writer.Close();
            }
        }

        public void Write<T>(ContainerIdentifier containerId, string propertyName, T data) where T : class
        {
            using (IActiveDirectoryStorageWriter writer = this.writerFactory.Invoke())
            {
                this.loggerService.Trace(TraceLoggingCategory.AdAccessTracing, this.GetType().Name + ".Write<" + typeof(T).Name + ">: " + containerId.Info.ContainerFullName);
                writer.Open(containerId.Info.ContainerLdapQuery);
                writer.Write(propertyName, data);
                writer.Close();
            }
        }
    }

}
