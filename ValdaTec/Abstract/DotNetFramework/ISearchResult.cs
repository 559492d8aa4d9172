/*
 * Describes one search hit: its path, parent DN and GUID forms. Named property lookups return
 * values as an IResultPropertyValueCollection.
 */
using System;
using System.Collections.Generic;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface ISearchResult
    {
        string Path { get; }
        string ParentDn { get; }
        Guid ObjectGuid { get; }
        string NativeGuid { get; }
        bool ContainsProperty(string name);
        IResultPropertyValueCollection GetPropertyValues(string name);
        IEnumerable<string> GetPropertyNames();
    }
}
