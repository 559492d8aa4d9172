using System;
using System.IO;
using ValdaTec.Abstract;
using ValdaTec.Models.Events;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    /// <summary>
    /// Watches one file for creation or changes.
    /// </summary>
    public class FileSystemWatcherWrapper : IFileSystemWatcher
    {
        private readonly object syncObject = new object();
        private FileSystemWatcher innerWatcher;

        public event ErrorEventHandler Error;
        public event EventHandler<FileChangedEventArgs> FileChanged;

        public void WatchFileForCreationOrChanges(string filename)
        {
            var fullPath = Path.GetFullPath(filename);
            var watcher = new FileSystemWatcher(Path.GetDirectoryName(fullPath), Path.GetFileName(fullPath))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.CreationTime,
                IncludeSubdirectories = false
            };

            watcher.Created += OnChanged;
            watcher.Changed += OnChanged;
            watcher.Renamed += OnRenamed;
            watcher.Error += OnError;

            lock (syncObject)
            {
                StopInternal();
                innerWatcher = watcher;
                innerWatcher.EnableRaisingEvents = true;
            }
        }

        public void Stop()
        {
            lock (syncObject)
            {
                StopInternal();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void StopInternal()
        {
            if (innerWatcher == null) return;

            innerWatcher.EnableRaisingEvents = false;
            innerWatcher.Created -= OnChanged;
            innerWatcher.Changed -= OnChanged;
            innerWatcher.Renamed -= OnRenamed;
            innerWatcher.Error -= OnError;
            innerWatcher.Dispose();
            innerWatcher = null;
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            FileChanged?.Invoke(this, new FileChangedEventArgs(e.FullPath));
        }

        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            // a file written by renaming a temporary file over it
            FileChanged?.Invoke(this, new FileChangedEventArgs(e.FullPath));
        }

        private void OnError(object sender, System.IO.ErrorEventArgs e)
        {
            Error?.Invoke(this, e);
        }
    }
}
