/*
 * Sends an Active Directory access error to every registered handler and reports whether at least
 * one of them claimed it, logging an error when none did.
 */
using System;
using System.Collections.Generic;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;

namespace ValdaTec.Concrete.ActiveDirectory
{
    public class ActiveDirectoryErrorProcessor : IActiveDirectoryErrorProcessor
    {
        private readonly IReadOnlyList<IAdObjectAccessErrorHandler> errorHandlers;
        private readonly ILoggerService loggerService;

        public ActiveDirectoryErrorProcessor(IEnumerable<IAdObjectAccessErrorHandler> errorHandlers, ILoggerService loggerService)
        {
            // The handlers are copied into a new list, so later changes to the passed sequence
            // don't change which handlers run.
            this.errorHandlers = new List<IAdObjectAccessErrorHandler>(errorHandlers);
            this.loggerService = loggerService;
        }

        public bool ProcessError(string adObjectPath, Exception ex)
        {
            bool handled = false;
            foreach (var errorHandler in errorHandlers)
            {
                try
                {
                    var result = errorHandler.HandleException(adObjectPath, ex);
                    // There is no short-circuit, so every handler sees the error even after one
                    // has handled it; for results false, true, false the OR gives true.
                    handled |= result.Handled;
                }
                catch (Exception errorHandlerEx)
                {
                    // A handler that throws is logged and counts as not handling the error, and
                    // the remaining handlers still run.
                    loggerService.Error(errorHandlerEx, $"An exception handler threw an exception while attempting to handle a prior error: {errorHandlerEx.Message}");
                }
            }

            if (!handled)
            {
                loggerService.Error(ex, $"Unhandled error while accessing an Active Directory object: {adObjectPath} - {ex.Message}");
            }

            return handled;
        }
    }
}
