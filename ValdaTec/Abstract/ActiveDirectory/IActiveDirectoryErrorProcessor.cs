/*
 * Declares one operation that takes an AD object path and an exception and returns a boolean.
 */
using System;

namespace ValdaTec.Abstract.ActiveDirectory
{
    public interface IActiveDirectoryErrorProcessor
    {
        bool ProcessError(string adObjectPath, Exception ex);
    }
}
