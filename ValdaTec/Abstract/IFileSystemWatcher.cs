/*
 * Declares a disposable watcher for one file's creation or changes. It raises FileChanged and a
 * System.IO ErrorEventHandler event, and Stop halts it.
 */
using System;
using System.IO;
using ValdaTec.Models.Events;

namespace ValdaTec.Abstract
{
    public interface IFileSystemWatcher : IDisposable
    {
        event ErrorEventHandler Error;
        event EventHandler<FileChangedEventArgs> FileChanged;

        void WatchFileForCreationOrChanges(string filename);

        void Stop();
    }
}
