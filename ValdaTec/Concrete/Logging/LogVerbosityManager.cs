/*
 * Tracks the current log verbosity, taken from the JSON logging config file, and keeps it up to
 * date by watching that file. WatchForConfigChanges creates the watcher once and loads the file.
 * After that, each change to the file waits a second and loads it again. The Verbosity setter
 * raises VerbosityChanged only when the value actually differs. Load failures fall back to a
 * default config, while failures during watcher setup or reload are reported through
 * ErrorOccurred.
 */
using System;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.Events;
using ValdaTec.Models.Logging;
using Newtonsoft.Json;

namespace ValdaTec.Concrete.Logging
{
  public class LogVerbosityManager : ILogVerbosityManager
  {
    private readonly IFileOperations fileOperations;
    private readonly Func<IFileSystemWatcher> fileSystemWatcherFactory;
    private readonly IWaitService waitService;
    private IFileSystemWatcher configWatcher;
    private bool disposed;
    /// <summary>
    /// Starts at Normal, so the first load raises VerbosityChanged only if the file or the default
    /// gives some other value.
    /// </summary>
    private LogVerbosity verbosity = LogVerbosity.Normal;

    public LogVerbosityManager(IFileOperations fileOperations, Func<IFileSystemWatcher> fileSystemWatcherFactory,
      IWaitService waitService)
    {
      this.fileOperations = fileOperations;
      this.fileSystemWatcherFactory = fileSystemWatcherFactory;
      this.waitService = waitService;
    }

    public event EventHandler<LogVerbosityChangedEventArgs> VerbosityChanged;
    public event EventHandler<LogVerbosityHandlingErrorEventArgs> ErrorOccurred;
    public event EventHandler Disposing;

    public LogVerbosity Verbosity
    {
      get => verbosity;
      private set
      {
        if (value != verbosity)
        {
          verbosity = value;
          VerbosityChanged?.Invoke(this, new LogVerbosityChangedEventArgs(Verbosity));
        }
      }
    }

    public void Dispose()
    {
      if (!disposed)
      {
        // Raised before the watcher is released, so subscribers can detach while the object is
        // still whole; the disposed flag makes later calls do nothing.
        Disposing?.Invoke(this, EventArgs.Empty);
        configWatcher?.Dispose();
        configWatcher = null;
        disposed = true;
      }
    }

    public void WatchForConfigChanges()
    {
      // The null check means setup happens only once; if the factory is missing or returns null,
      // configWatcher stays null and a later call tries again.
      if (configWatcher == null)
      {
        configWatcher = CreateConfigurationChangeWatcher();
        Verbosity = LoadGarsaviaLoggingConfig().Verbosity;
      }
    }

    private IFileSystemWatcher CreateConfigurationChangeWatcher()
    {
      var fileSystemWatcher = fileSystemWatcherFactory?.Invoke();
      if (fileSystemWatcher != null)
        try
        {
          var watcherFolder = System.IO.Path.GetDirectoryName(Constants.LocalStorage.LoggingConfigFile);
          // Creates the config file's folder first, so the folder being watched exists even before
          // any config file is written.
          if (!fileOperations.DirectoryExists(watcherFolder)) fileOperations.CreateDirectory(watcherFolder);

          fileSystemWatcher.WatchFileForCreationOrChanges(Constants.LocalStorage.LoggingConfigFile);
          fileSystemWatcher.FileChanged += (sender, args) =>
          {
            try
            {
              waitService.Wait(TimeSpan.FromSeconds(1)); // sometimes timing issues where file is still being written
              Verbosity = LoadGarsaviaLoggingConfig().Verbosity;
            }
            catch (Exception ex)
            {
              // Reload errors carry the flag false, while setup errors below carry true; either
              // way the current Verbosity is left unchanged.
              ErrorOccurred?.Invoke(this, new LogVerbosityHandlingErrorEventArgs(ex.Message, ex, false));
            }
          };
        }
        catch (Exception ex)
        {
          ErrorOccurred?.Invoke(this, new LogVerbosityHandlingErrorEventArgs(
            "Error occurred while setting up logging config file watcher: " + ex.Message, ex, true));
        }

      // Returned even when setup threw, so a watcher that failed to start still counts as created
      // and is not retried.
      return fileSystemWatcher;
    }

    private GarsaviaLoggingConfig LoadGarsaviaLoggingConfig()
    {
      try
      {
        if (fileOperations.FileExists(Constants.LocalStorage.LoggingConfigFile))
        {
          var configJson = fileOperations.ReadAllText(Constants.LocalStorage.LoggingConfigFile);
          var loadedConfig = JsonConvert.DeserializeObject<GarsaviaLoggingConfig>(configJson, JsonHelpers.GetSerializerSettings());
          // A missing file, a read or parse error, or JSON that deserializes to null all fall
          // through to a config using Constants.DefaultLogVerbosity.
          if (loadedConfig != null) return loadedConfig;
        }
      }
      catch (Exception)
      {
      }

      return new GarsaviaLoggingConfig {Verbosity = Constants.DefaultLogVerbosity};
    }
  }
}
