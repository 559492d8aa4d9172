/*
 * Exposes an alert count with a change event, and reads health entries into a dictionary keyed by
 * string.
 */
using System;
using System.Collections.Generic;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ValdaTec.Abstract.DataStorage.ActiveDirectory
{
    public interface IServerHealthDataReader
    {
        event EventHandler AlertCountChanged;
        int AlertCount { get; }
        Dictionary<string, GarsaviaAdServiceHealth> Read();
    }
}
