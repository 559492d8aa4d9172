/*
 * Writes to Active Directory containers. It creates nested containers along a path, either as
 * plain containers or as dynamic objects created through ldifde with a 30-day TTL. It deletes
 * containers bottom-up and stores string or JSON-serialized property values on one open container.
 * Open must come before Write and Close, and the single container field holds the open entry until
 * Close or Dispose releases it. Create and CreateDynamic parse the path into parts and walk from
 * the root outward, adding each missing level whose parent exists. The two differ only in the
 * child-adding function they pass in.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Concrete.Wrappers.DotNetFramework;
using Newtonsoft.Json;

namespace ValdaTec.Concrete.ActiveDirectory.Services
{
    /// <summary>
    /// Provides convenient methods for writing to AD data storage container
    /// </summary>
    public class AdStorageWriter : IAdStorageWriter
    {
        private readonly IDirectoryEntryFactory directoryEntryFactory;
        private readonly ILoggerService loggerService;
        private readonly ILdifdeProvider ldifdeProvider;
        private readonly IAdObjectExistenceChecker adObjectExistenceChecker;
        private readonly IDistinguishedNameResolver nameResolver;
        /// <summary>
        /// The entry set by Open; null means the writer is closed, which is exactly what IsOpen
        /// tests.
        /// </summary>
        private IDirectoryEntry container;

        public AdStorageWriter(IDirectoryEntryFactory directoryEntryFactory, ILoggerService loggerService, ILdifdeProvider ldifdeProvider, IAdObjectExistenceChecker adObjectExistenceChecker, IDistinguishedNameResolver nameResolver)
        {
            this.directoryEntryFactory = directoryEntryFactory;
            this.loggerService = loggerService;
            this.ldifdeProvider = ldifdeProvider;
            this.adObjectExistenceChecker = adObjectExistenceChecker;
            this.nameResolver = nameResolver;
        }

        #region IAdStorageWriter implementation

        public bool IsOpen => container != null;

        public void Close()
        {
            if (!IsOpen)
                throw new InvalidOperationException("Writer must be open in order to Close.");

            // Disposing and then nulling the field makes IsOpen false, so a later Open is allowed
            // again.
            container.Dispose();
            container = null;
        }

        public void Create(string ldapQuery)
        {
            var parts = Utilities.ParseLdapQueryIntoPathParts(ldapQuery);

            loggerService.Trace(ValdaTec.Models.TraceLoggingCategory.AdAccessTracing, $"{this.GetType().Name}.Create: {ldapQuery}");

            // Every missing level along the path is added through AddChildContainer, not just the
            // last one.
            CreateRecursive(parts, AddChildContainer);
        }

        public void CreateDynamic(string ldapQuery)
        {
            var parts = Utilities.ParseLdapQueryIntoPathParts(ldapQuery);

            loggerService.Trace(ValdaTec.Models.TraceLoggingCategory.AdAccessTracing, $"{this.GetType().Name}.CreateDynamic: {ldapQuery}");

            // Every missing level along the path becomes a dynamic object, so each intermediate
            // container also gets the 30-day TTL.
            CreateRecursive(parts, AddChildDynamicObjectContainer);
        }

        public void Delete(string ldapQuery)
        {
            var containerParts = Utilities.ParseLdapQueryIntoPathParts(ldapQuery);

            // A single part is the root of the path, which CreateRecursive likewise never tries to
            // create.
            if (containerParts.Length == 1)
                throw new ArgumentException("Built-in Active Directory containers cannot be removed.", nameof(ldapQuery));
            
            // A path that does not exist is ignored, so deleting it does nothing and raises no
            // error.
            if (adObjectExistenceChecker.ExistsByPath(ldapQuery))
            {
                loggerService.Trace(ValdaTec.Models.TraceLoggingCategory.AdAccessTracing, $"{this.GetType().Name}.Delete: {ldapQuery}");

                try
                {
                    using (var entry = directoryEntryFactory.Create(ldapQuery))
                    {
                        var children = entry.Children.GetNames();

                        foreach (var child in children)
                        {
                            // Puts the child's name in front of the parent's parts to build its
                            // DN, then recurses, so the subtree is removed bottom-up before this
                            // entry.
                            var childDn = nameResolver.Resolve(containerParts.Prepend(child).ToArray());
                            Delete(Utilities.EnsureProtocolPrefix(childDn));
                        }

                        // Dynamic objects are deleted through ldifde with the bare DN; any other
                        // object is removed from its parent's Children and the parent is
                        // committed.
                        if (entry.GetObjectClasses().Contains("dynamicObject", StringComparer.CurrentCultureIgnoreCase))
                        {
                            ldifdeProvider.DeleteDynamicContainer(Utilities.EnsureNoProtocolPrefix(ldapQuery));
                        }
                        else
                        {
                            var parent = entry.Parent;
                            parent.Children.Remove(entry);
                            parent.CommitChanges();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is only logged as a warning and callers get no exception; since
                    // each recursive call catches its own failures, a failed child does not stop
                    // the parent's remaining steps.
                    loggerService.Warn($"Failed to remove container {ldapQuery} : {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Opens the container based on the LDAP query (path) of the container entry
        /// </summary>
        /// <param name="ldapQuery">LDAP query (path) of the container to be written</param>
        public void Open(string ldapQuery)
        {
            // Only one container can be open at a time; Close must be called before opening
            // another.
            if (IsOpen)
                throw new InvalidOperationException("Writer must be closed in order to Open.");

            container = directoryEntryFactory.Create(ldapQuery);
        }

        /// <summary>
        /// Overwrites the stored raw data for the specified property the opened container
        /// </summary>
        /// <param name="propertyName">Name of property to write data to</param>
        /// <param name="data">Raw data string to write</param>
        public void Write(string propertyName, string data)
        {
            if (!IsOpen)
                throw new InvalidOperationException("Writer must be open in order to Write.");            

            // try to use what exists
            if (container.Properties.Contains(propertyName))
            {
                // An existing property is replaced, even by null, and committed at once.
                container.Properties[propertyName] = data;
                container.CommitChanges();
            }
            else
            {
                // otherwise write the new data if we can
                if (data != null)
                {
                    // Reached only when the property is absent; a null value is skipped with no
                    // commit, so writing null to a missing property does nothing.
                    container.Properties.Add(propertyName, data);
                    container.CommitChanges();
                }
            }
        }

        /// <summary>
        /// Overwrites the stored object at the opened container
        /// </summary>
        /// <typeparam name="T">Type of object to write</typeparam>
        /// <param name="propertyName">Name of property to write data to</param>
        /// <param name="data">Object being written</param>
        public void Write<T>(string propertyName, T data) where T : class
        {
            // Null stays null so the string overload applies its null rules; anything else becomes
            // JSON using the shared serializer settings.
            string serializedData = data != null ? JsonConvert.SerializeObject(data, JsonHelpers.GetSerializerSettings()) : null;
            Write(propertyName, serializedData);
        }

        public void Dispose()
        {
            // Closing only when open keeps Dispose from throwing on a writer that is already
            // closed.
            if (IsOpen)
                Close();
        }

        #endregion IAdStorageWriter implementation

        #region Private methods

        private IDirectoryEntry AddChildContainer(IDirectoryEntry parent, string name)
        {
            loggerService.Trace(ValdaTec.Models.TraceLoggingCategory.AdAccessTracing, $"Enter {this.GetType().Name}.AddChildContainer");

            // The child is added under a new DirectoryEntry built from the parent's DN with the
            // protocol prefix ensured; the passed wrapper supplies only that DN.
            using (var parentDirectory = new DirectoryEntry(Utilities.EnsureProtocolPrefix(parent.DistinguishedName)))
            {
                // EnsureNamePrefixed gives the name its RDN prefix and the objectClass is
                // container; Create later commits and disposes the returned wrapper.
                var entry = new DirectoryEntryWrapper(parentDirectory.Children.Add(Utilities.EnsureNamePrefixed(name), "container"), loggerService);
                parentDirectory.CommitChanges();
                return entry;
            }
        }

        private IDirectoryEntry AddChildDynamicObjectContainer(IDirectoryEntry parent, string name)
        {
            loggerService.Trace(ValdaTec.Models.TraceLoggingCategory.AdAccessTracing, $"Enter {this.GetType().Name}.AddChildDynamicObjectContainer");

            // All dynamic objects must have DNs not escaped and no protocol prefix for LDIFDE to create them

            var dn = $"{Utilities.EnsureNamePrefixed(name)},{Utilities.EnsureNoProtocolPrefix(parent.DistinguishedName)}";

            // Let LDIF do its thing to create the container
            ldifdeProvider.CreateDynamicContainer(dn, TimeSpan.FromDays(30));

            // We have to re-escape the DN in order for us to use it in our API
            var secondaryEntryParent = Utilities.EscapeDistinguishedName(dn);

            // Wraps the re-escaped DN with the protocol prefix; Create then commits and disposes
            // this entry.
            return new DirectoryEntryWrapper(new DirectoryEntry(Utilities.EnsureProtocolPrefix(secondaryEntryParent)), loggerService);
        }

        private void CreateRecursive(string[] pathParts, Func<IDirectoryEntry, string, IDirectoryEntry> addChildFunc)
        {
            // The parts are leaf first and root last. For parts [a, b, root], builtParts grows as
            // [root] (skipped), then [b, root], then [a, b, root], so b is created before a.
            var builtParts = new List<string>();
            var reverseParts = new List<string>(Enumerable.Reverse(pathParts));
            foreach (var pathPart in reverseParts)
            {
                builtParts.Insert(0, pathPart);

                // Skip first container in path e.g. LDAP://"DC=example,DC=local"
                if (builtParts.Count == 1)
                {
                    continue;
                }

                // Each call creates at most one level, so a parent created in one call already
                // exists for the next.
                Create(builtParts.ToArray(), addChildFunc);
            }
        }

        private void Create(string[] pathParts, Func<IDirectoryEntry, string, IDirectoryEntry> addChildFunc)
        {
            // The first part is the new child's name and the remaining parts resolve to its
            // parent.
            var containerPath = nameResolver.Resolve(pathParts);
            var parentContainerPath = nameResolver.Resolve(pathParts.Skip(1).ToArray());

            // If container doesn't exist, but the parent path exists
            if (!adObjectExistenceChecker.ExistsByPath(containerPath) && adObjectExistenceChecker.ExistsByPath(parentContainerPath))
            {     
                // Existing containers are left alone, and nothing is created when the parent is
                // missing, for example when the parent's own creation failed.
                try
                {
                    using (var parentDirectory = directoryEntryFactory.Create(parentContainerPath))
                    using (var childDirectory = addChildFunc.Invoke(parentDirectory, pathParts.First()))
                    {
                        // Commits the new child; both entries are disposed when the using blocks
                        // end.
                        childDirectory.CommitChanges();
                    }
                }
                catch (Exception ex)
                {
                    // An AlreadyExists error, which can occur if the container appears between the
                    // existence check and the add, is ignored; other errors are logged and
                    // swallowed.
                    if (ex.GetAdAccessErrorReason() != ValdaTec.Models.ActiveDirectory.AdObjectAccessErrorReason.AlreadyExists)
                    {
                        loggerService.Error(ex, $"Failed to create container {containerPath} : {ex.Message}");
                    }
                }
            }
        }

        #endregion Private methods
    }
}
