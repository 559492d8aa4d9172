/*
 * Exposes one setting, the minimum time-to-live for dynamic directory objects.
 */
using System;

namespace ValdaTec.Abstract.DataStorage.ActiveDirectory.Management
{
    public interface IActiveDirectoryConfiguration
    {
        TimeSpan DynamicObjectMinTtL { get; }
    }
}
