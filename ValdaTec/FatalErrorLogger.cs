using System;
using System.Diagnostics;
using System.IO;

namespace ValdaTec
{
    /// <summary>
    /// Records an error that ends the program, without depending on the logging services (which may be the very
    /// thing that failed): appends it to &lt;LogsFolder&gt;\&lt;appName&gt;_fatal.log, writes it to the Windows
    /// Application event log and to standard error.
    /// </summary>
    public static class FatalErrorLogger
    {
        private static readonly object SyncObject = new object();

        public static void Fatal(string appTitle, string appName, Exception exception)
        {
            var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [FATAL] {appTitle} ({appName}) on {Environment.MachineName}, " +
                       $"process {Process.GetCurrentProcess().Id}: {exception?.Message}{Environment.NewLine}{exception}{Environment.NewLine}";

            lock (SyncObject)
            {
                try
                {
                    var folder = Constants.LocalStorage.LogsFolder;
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, (string.IsNullOrWhiteSpace(appName) ? "Application" : appName) + "_fatal.log"), text);
                }
                catch (Exception)
                {
                    // the event log and standard error below still carry the error
                }

                try
                {
                    var source = string.IsNullOrWhiteSpace(appTitle) ? Constants.ServerProductTitle : appTitle;
                    if (!EventLog.SourceExists(source))
                    {
                        EventLog.CreateEventSource(source, "Application");
                    }

                    EventLog.WriteEntry(source, text, EventLogEntryType.Error);
                }
                catch (Exception)
                {
                    // no event log access (not elevated, or no event log on this host)
                }

                try
                {
                    Console.Error.WriteLine(text);
                }
                catch (Exception)
                {
                    // no console
                }
            }
        }
    }
}
