/*
 * Lists a directory entry's child names, optionally filtered by schema class and with an optional
 * cancel event, and removes children by name or by entry.
 */
using System;
using System.Collections.Generic;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IDirectoryEntryChildren : IDisposable
    {
        IEnumerable<string> GetNames(string schemaClass, IManualResetEvent cancelEvent = null);
        IEnumerable<string> GetNames(IManualResetEvent cancelEvent = null);
        bool Remove(string name);
        bool Remove(IDirectoryEntry child);
    }
}
