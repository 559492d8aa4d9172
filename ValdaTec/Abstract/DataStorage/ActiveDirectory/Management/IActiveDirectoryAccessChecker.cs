/*
 * Check returns a string, and two read-only properties expose a string result and an Exception.
 */
using System;

namespace ValdaTec.Abstract.DataStorage.ActiveDirectory.Management
{
    public interface IActiveDirectoryAccessChecker
    {
        string LastCheckResult { get; }
        Exception LastCheckException { get; }

        string Check();
    }
}
