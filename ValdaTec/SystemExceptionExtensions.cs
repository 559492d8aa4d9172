using System;
using System.Security;

namespace ValdaTec
{
    public static class SystemExceptionExtensions
    {
        /// <summary>
        /// Whether the exception reports that the caller lacks the rights for the operation (access denied).
        /// </summary>
        public static bool IsInsufficientAccessRightsSystemException(this SystemException exception)
        {
            return exception is UnauthorizedAccessException || exception is SecurityException;
        }
    }
}
