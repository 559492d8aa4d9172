using System;

namespace ValdaTec.Abstract
{
    /// <summary>
    /// Handles errors raised because an AD object no longer exists.
    /// </summary>
    public interface IAdObjectNotFoundExceptionHandler
    {
        /// <summary>
        /// Handles <paramref name="ex" /> raised while accessing <paramref name="distinguishedName" />.
        /// </summary>
        /// <returns>True if the error means the object does not exist and it was handled; false otherwise.</returns>
        bool HandleException(string distinguishedName, Exception ex);
    }
}
