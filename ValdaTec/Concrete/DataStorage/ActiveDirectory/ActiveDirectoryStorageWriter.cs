/*
 * Creates, deletes and writes to directory containers named by LDAP queries, turning each query
 * into name-chain information through the injected provider. Creation walks the chain from the top
 * down and adds each missing level under its parent, using either the plain or the dynamic-object
 * child factory. Deletion removes a container's children recursively before the container itself,
 * and it logs failures instead of throwing them. Property writes use the same Open, Write, Close
 * cycle as the reader and commit each change at once.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Management;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory
{
    public class ActiveDirectoryStorageWriter : IActiveDirectoryStorageWriter
    {
        private readonly IDirectoryEntryFactory directoryEntryFactory;
        private readonly ILoggerService loggerService;
        private readonly IActiveDirectoryContainerInformationProvider informationProvider;
        private readonly IDynamicAdObjectHelper dynamicAdObjectHelper;

        /// <summary>
        /// Set only between Open and Close. Create and Delete open their own entries and never use
        /// it.
        /// </summary>
        private IDirectoryEntry container;

        public ActiveDirectoryStorageWriter(IDirectoryEntryFactory directoryEntryFactory, ILoggerService loggerService, 
            IActiveDirectoryContainerInformationProvider informationProvider,  IDynamicAdObjectHelper dynamicAdObjectHelper)
        {
            this.directoryEntryFactory = directoryEntryFactory;
            this.loggerService = loggerService;
            this.informationProvider = informationProvider;
            this.dynamicAdObjectHelper = dynamicAdObjectHelper;
        }

        public bool IsOpen { get { return this.container != null; } }

        public void Close()
        {
            if (!this.IsOpen)
            { throw new InvalidOperationException("Writer must be open in order to Close."); }
            this.container.Dispose();
            this.container = null;
        }

        public void Create(string ldapQuery)
        {
            IActiveDirectoryContainerInformation info = this.informationProvider.GetInfoLdap(ldapQuery);
            this.loggerService.Trace(TraceLoggingCategory.AdAccessTracing, this.GetType().Name + ".Create: " + info.ContainerFullName);
            // The method group picks how each missing level is added; CreateDynamic passes the
            // dynamic-object variant instead.
            this.CreateRecursive(info.NameChain, x => x.AddChildContainer);
        }

        public void CreateDynamic(string ldapQuery)
        {
            IActiveDirectoryContainerInformation info = this.informationProvider.GetInfoLdap(ldapQuery);
            this.loggerService.Trace(TraceLoggingCategory.AdAccessTracing, this.GetType().Name + ".CreateDynamic: " + info.ContainerFullName);
            this.CreateRecursive(info.NameChain, x => x.AddChildDynamicObjectContainer);
        }

        public void Delete(string ldapQuery)
        {
            IActiveDirectoryContainerInformation info = this.informationProvider.GetInfoLdap(ldapQuery);
            // A chain of one name is a top-level container, and it is refused before its existence
            // is checked.
            if (info.NameChain.Length == 1)
            { throw new ArgumentException("Built-in Active Directory containers cannot be removed.", "ldapQuery"); }
            // A container that does not exist is skipped without logging, so a second delete of
            // the same container does nothing.
            if (info.Exists())
            {
                this.loggerService.Trace(TraceLoggingCategory.AdAccessTracing, this.GetType().Name + ".Delete: " + info.ContainerFullName);
                try
                {
                    using (IDirectoryEntry container = this.directoryEntryFactory.Create(ldapQuery))
                    {
                        // Each child name is deleted first, with its chain built by prepending the
                        // name to this container's chain. A child's failure is logged in its own
                        // recursive call and does not stop the parent from being removed next.
                        IEnumerable<string> subContainerNames = container.Children.GetNames();
                        foreach (string subContainerName in subContainerNames)
                        {
                            IActiveDirectoryContainerInformation subInfo = this.informationProvider.GetInfo(info.NameChain.Prepend(subContainerName));
                            this.Delete(subInfo.ContainerLdapQuery);
                        }
                        IDirectoryEntry containerParent = container.Parent;
                        containerParent.Children.Remove(container);
                        containerParent.CommitChanges();
                    }
                }
                catch (Exception ex)
                {
                    // A failure while opening, recursing or removing is logged as a warning and
                    // not rethrown, so callers get no exception.
                    this.loggerService.Warn("Failed to remove container " + info.ContainerFullName + " : " + ex.Message);
                }
            }
        }

        public void DeleteDynamic(string ldapQuery)
        {
            IActiveDirectoryContainerInformation info = this.informationProvider.GetInfoLdap(ldapQuery);
            if (info.NameChain.Length == 1)
            { throw new ArgumentException("Built-in Active Directory containers cannot be removed.", "ldapQuery"); }
            if (info.Exists())
            {
                this.loggerService.Trace(TraceLoggingCategory.AdAccessTracing, this.GetType().Name + ".DeleteDynamic: " + info.ContainerFullName);
                try
                {
                    using (IDirectoryEntry container = this.directoryEntryFactory.Create(ldapQuery))
                    {
                        IEnumerable<string> subContainerNames = container.Children.GetNames();
                        foreach (string subContainerName in subContainerNames)
                        {
                            IActiveDirectoryContainerInformation subInfo = this.informationProvider.GetInfo(info.NameChain.Prepend(subContainerName));
                            this.DeleteDynamic(subInfo.ContainerLdapQuery);
                        }
                        try
                        {
                            this.dynamicAdObjectHelper.DeleteDynamicContainer(ldapQuery.Replace("LDAP://", String.Empty));
                        }
                        catch (Exception ex)
                        {
                            this.loggerService.Warn("Failed to remove dynamicObject container '" + info.ContainerFullName + "': " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors from opening the entry or listing its children end up here and are
                    // logged as errors. Failures of the dynamic removal itself are only warnings.
                    this.loggerService.Error(ex, "Unexpected error on dynamicObject container '" + info.ContainerFullName + "': " + ex.Message);
                }
            }
        }

        public void Dispose()
        {
            if (this.IsOpen)
            { this.Close(); }
        }

        public void Open(string ldapQuery)
        {
            if (this.IsOpen)
            { throw new InvalidOperationException("Writer must be closed in order to Open."); }
            this.container = this.directoryEntryFactory.Create(ldapQuery);
        }

        public void Write(string propertyName, string data)
        {
            if (!this.IsOpen)
            { throw new InvalidOperationException("Writer must be open in order to Write."); }
            // A missing property is added only when there is data, so writing null to an absent
            // property does nothing. An existing property is overwritten, even with null, and each
            // change is committed at once.
            if (!this.container.Properties.Contains(propertyName))
            {
                if (data != null)
                {
                    this.container.Properties.Add(propertyName, data);
                    this.container.CommitChanges();
                }
            }
            else
            {
                this.container.Properties[propertyName] = data;
                this.container.CommitChanges();
            }
        }

        public void Write<T>(string propertyName, T data) where T : class
        {
            // Null data stays null instead of becoming the JSON text "null", so it follows the
            // same rules as the string Write.
            string serializedData = data != null ? JsonConvert.SerializeObject(data, JsonHelpers.GetSerializerSettings()) : null;
            this.Write(propertyName, serializedData);
        }

        private void CreateRecursive(string[] nameChain, Func<IDirectoryEntry, Func<string, IDirectoryEntry>> addChildFunc)
        {
            // For a chain [c, b, a], listed leaf first, the reversed list is [a, b, c]. The loop
            // builds [a], which is skipped as the top level, then [b, a] and [c, b, a]. Each
            // ancestor is therefore handled before its child, and the top-level container is never
            // created.
            List<string> nameChainPath = new List<string>();
            List<string> reversedNameChain = new List<string>(Enumerable.Reverse(nameChain));
            foreach (var remainingName in reversedNameChain)
            {
                nameChainPath.Insert(0, remainingName);
                if (nameChainPath.Count == 1)
                { continue; }
                this.Create(nameChainPath.ToArray(), addChildFunc);
            }
        }

        private void Create(string[] nameChain, Func<IDirectoryEntry, Func<string, IDirectoryEntry>> addChildFunc)
        {
            IActiveDirectoryContainerInformation info = this.informationProvider.GetInfo(nameChain);
            IActiveDirectoryContainerInformation parentInfo = info.GetParentInfo();
            // A level is added only when it is missing and its parent exists, and a null parent
            // counts as missing. If adding a level fails, the error is logged, and deeper levels
            // are then skipped because their parent still does not exist.
            if (!info.Exists() && (parentInfo?.Exists() ?? false))
            {
                try
                {
                    using (IDirectoryEntry container = this.directoryEntryFactory.Create(parentInfo.ContainerLdapQuery))
                    {
                        // The new child is named with a "CN=" prefix and committed before both
                        // entries are disposed.
                        using (IDirectoryEntry newContainer = addChildFunc(container)("CN=" + info.Name))
                        { newContainer.CommitChanges(); }
                    }
                }
                catch (Exception ex)
                {
                    this.loggerService.Error(ex, "Failed to create container " + info.ContainerFullName + " : " + ex.Message);
                }
            }
        }
    }
}
