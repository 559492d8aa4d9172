/*
 * Reads and writes a directory entry's properties by name. A multi-valued property can be read by
 * count and index, or as a sequence.
 */
using System;
using System.Collections.Generic;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IDirectoryEntryProperties : IDisposable
    {
        object this[string name] { get; set; }
        int Count { get; }
        bool Contains(string name);
        void Add(string name, object value);
        int GetValueCount(string name);
        object GetValueAt(string name, int index);
        IEnumerable<object> GetValues(string name);
    }
}
