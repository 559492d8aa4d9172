/*
 * Declares a disposable holder of the current LogVerbosity. It raises events when verbosity
 * changes, when handling fails and when it is disposing, and WatchForConfigChanges begins
 * watching.
 */
using System;
using ValdaTec.Models.Events;
using ValdaTec.Models.Logging;

namespace ValdaTec.Abstract
{
    public interface ILogVerbosityManager : IDisposable
    {
        event EventHandler<LogVerbosityChangedEventArgs> VerbosityChanged;
        event EventHandler<LogVerbosityHandlingErrorEventArgs> ErrorOccurred;
        event EventHandler Disposing;

        LogVerbosity Verbosity { get; }

        void WatchForConfigChanges();
    }
}
