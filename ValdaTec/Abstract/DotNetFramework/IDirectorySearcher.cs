/*
 * Sets up a directory search through its filter, scope, tombstone flag, sort order,
 * attribute-scope query and properties to load. The search then runs as an existence check, a
 * single result or a full collection.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IDirectorySearcher : IDisposable
    {
        string Filter { get; set; }
        bool Tombstone { get; set; }
        void SetSorting(string propertyName, bool asc);
        SearchScope SearchScope { get; set; }
        string AttributeScopeQuery { get; set; }
        void AddPropertyToLoad(string name);
        void AddPropertiesToLoad(IEnumerable<string> names);        
        bool Exists();
        ISearchResult FindOne();
        ISearchResultCollection FindAll();
    }
}
