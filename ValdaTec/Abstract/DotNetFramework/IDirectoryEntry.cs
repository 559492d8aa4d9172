/*
 * Declares a disposable abstraction over a directory entry, through which callers read, refresh
 * and commit its properties, move to its parent or children, add child containers and start
 * searches, all via other abstract interfaces.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Principal;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IDirectoryEntry : IDisposable
    {
        IDirectoryEntryProperties Properties { get; }
        IDirectoryEntryChildren Children { get; }

        IDirectoryEntry Parent { get; }

        string Name { get; }

        string DistinguishedName { get; }

        Guid Guid { get; }
        string NativeGuid { get; }

        void RefreshCache(IEnumerable<string> properties);
        IEnumerable<string> GetObjectClasses();
        int GetRid();
        SecurityIdentifier GetSid();
        void CommitChanges();
        IDirectoryEntry AddChildContainer(string name);
        IDirectoryEntry AddChildDynamicObjectContainer(string name);
        IDirectorySearcher NewSearch();
        int? GetPasswordAgeValue(string propertyName);
        int GetPropertyValueCount(string propertyName);
        /// <summary>
        /// The struct constraint makes T? a Nullable&lt;T&gt;, so null can be returned apart from
        /// default(T); index defaults to 0.
        /// </summary>
        T? GetPropertyValue<T>(string propertyName, int index = 0) where T : struct;
    }
}
