/*
 * Declares a handler that maps a target DN and an exception to a handling result.
 */
using ValdaTec.Models.ActiveDirectory;
using System;

namespace ValdaTec.Abstract
{
    public interface IAdObjectAccessErrorHandler
    {
        AdObjectAccessErrorHandlingResult HandleException(string targetDn, Exception ex);
    }
}
