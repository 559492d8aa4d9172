/*
 * Runs a command-line utility whose first argument picks one task: importing settings, showing
 * proxy settings, checking the directory schema version, setting log verbosity, assigning a client
 * identifier, running first-use tasks, refreshing settings and telemetry, listing credential
 * providers, or caching user context. Main sets the app constants, builds the container, starts
 * LDAP tracing if it is configured and logs version info. It then offers the arguments to each
 * handler in turn until one returns true. Handlers report problems through Environment.ExitCode
 * rather than by throwing; unmatched arguments exit with 2 and any exception reaching Main exits
 * with 1.
 */
using System;
using System.IO;
using System.Linq;
using Autofac;
using CalteRex.Abstract;
using CalteRex.Models;
using CalroFen.Abstract;
using CalroFen.Concrete;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.Ldap;
using ValdaTec.Concrete.Ldap;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Local.Settings;
using ValdaTec.Models.Ldap;
using ValdaTec.Models.Logging;
using static ValdaTec.Utilities;
using Newtonsoft.Json;

namespace CalroFen
{
  internal class Program
  {
    /// <summary>
    /// Process exit codes written to Environment.ExitCode; nothing assigns 0, so a successful run
    /// keeps the default. A handler that rejects its input sets one of these but still returns
    /// true, so Main ends normally and the caller sees the code.
    /// </summary>
    private const int EC_EXCEPTION = 1;
    private const int EC_UNSUPPORTED_SWITCH = 2;
    private const int EC_IMPORT_YAML_FILENAME_MISSING = 3;
    private const int EC_IMPORT_FILE_ERRORS = 4;
    private const int EC_NO_COMPATIBLE_DCS = 5;
    private const int EC_NO_SCHEMA_SPECIFIED = 6;
    private const int EC_NO_VERBOSITY = 7;
    private const int EC_INVALID_VERBOSITY = 8;

    /// <summary>
    /// Retry policy for the file read and write in dump-credential-providers: up to 50 attempts
    /// spaced 100 ms apart, about five seconds of waiting before giving up.
    /// </summary>
    private static readonly TimeSpan FileOperationFailedAttemptDelay = TimeSpan.FromMilliseconds(100);
    private const int MaxFileOperationAttempts = 50;

    private static void Main(string[] args)
    {
      // These process-wide constants are assigned before the container is built or any service is
      // resolved.
      Constants.CurrentAppTitle = "Garsavia for Active Directory Client";
      Constants.CurrentAppName = "SelmeRioClientUtility";
      Constants.LocalStorage.CurrentRegistryRoot = @"SOFTWARE\Garsavia\Garsavia for Active Directory Client\";
      Constants.LocalStorage.CurrentAppDataFolder = Constants.LocalStorage.CommonDataFolder;

      try
      {
        // Disposing the container at the end of this block releases what it created; logging is
        // already configured inside RegisterServices before it returns.
        using (IContainer container = ContainerRegistration.RegisterServices())
        {
          ILoggerService logger = container.Resolve<ILoggerService>();
          ILdapTracer ldapTracer = container.Resolve<ILdapTracer>();

          // Tracing starts only when the loaded config enables it, and the finally block checks
          // the same flag, so Stop pairs with Start even when a handler throws. A configured
          // timeout of 15, for example, becomes TimeSpan.FromMinutes(15).
          LdapTraceConfig ldapTracerConfig = ldapTracer.LoadTraceConfig();
          if (ldapTracerConfig.Enabled)
          {
            ldapTracer.Start(ldapTracerConfig.TraceFlags, TimeSpan.FromMinutes(ldapTracerConfig.SessionTimeoutMins));
          }

          try
          {
            // dump version info first, in both cases log it and print it to the console
            IExternalProcessRunner processRunner = container.Resolve<IExternalProcessRunner>();
            IFileOperations fileOperations = container.Resolve<IFileOperations>();
            IRegistryOperations registryOperations = container.Resolve<IRegistryOperations>();
            Utilities.DumpVersion(processRunner, logger, fileOperations, registryOperations);

            // Arguments are joined with commas, so a run with import-settings settings.yaml logs
            // Begin Execution. Switches: import-settings,settings.yaml.
            string message = "Begin Execution. Switches: " + string.Join(",", args);
            logger.Info(LogEventCategory.Invocation, LogEventFunctionalArea.Runtime, message);

            //
            // Configure mode
            //
            if (CheckAndHandleImportSettings(container, args))
            {
              // Handlers are tried in the order written and the first one to return true ends the
              // run; each logs its own end message with its own category before returning.
              message = "End Execution. Import Settings.";
              logger.Info(LogEventCategory.Invocation, LogEventFunctionalArea.Runtime, message);
              Console.WriteLine(message);
              return;
            }
            if (CheckAndHandleDumpProxySettings(container, args))
            {
              message = "End Execution. Dump Proxy Settings.";
              logger.Info(LogEventCategory.Invocation, LogEventFunctionalArea.Runtime, message);
              Console.WriteLine(message);
              return;
            }
            if (CheckAndHandleEnsureSchemaVersion(container, args))
            {
              message = "End Execution. Ensure Schema Version.";
              logger.Info(LogEventCategory.Invocation, LogEventFunctionalArea.Runtime, message);
              Console.WriteLine(message);
              return;
            }
            if (CheckAndHandleSetLogVerbosity(container, args))
            {
              message = "End Execution. Set Log Verbosity.";
              logger.Info(LogEventCategory.Invocation, LogEventFunctionalArea.Configuration, message);
              Console.WriteLine(message);
              return;
            }
            if (CheckAndHandleAssignClientId(container, args))
            {
              message = "End Execution. Assign Client ID.";
              logger.Info(LogEventCategory.Invocation, LogEventFunctionalArea.Configuration, message);
              Console.WriteLine(message);
              return;
            }
            //
            // Startup execution mode
            //
            if (CheckAndHandleExecuteFirstUseTasks(container, args))
            {
              message = "End Execution. Execute First Use Tasks.";
              logger.Info(LogEventCategory.Invocation, LogEventFunctionalArea.Configuration, message);
              Console.WriteLine(message);
              return;
            }

            //
            // Update mode
            //
            if (CheckAndHandleCacheSettingsAndReportTelemetry(container, args))
            {
              message = "End Execution. Cache Settings and Report Telemetry.";
              logger.Info(LogEventCategory.Unspecified, LogEventFunctionalArea.Configuration, message);
              Console.WriteLine(message);
              return;
            }
            if (CheckAndHandleDumpCredentialProviders(container, args))
            {
              message = "End Execution. Dump Credential Providers.";
              logger.Info(LogEventCategory.Credential, LogEventFunctionalArea.Password, message);
              Console.WriteLine(message);
              return;
            }
            if (CheckAndHandleCacheUserContextData(container, args))
            {
              message = "End Execution. Cache User Context Data.";
              logger.Info(LogEventCategory.Credential, LogEventFunctionalArea.Configuration, message);
              Console.WriteLine(message);
              return;
            }

            // unknown switches == error
            message = "End Execution. No action taken.";
            logger.Info(LogEventCategory.Unspecified, LogEventFunctionalArea.Unspecified, message);
            Console.WriteLine(message);
            // Reached only when no handler returned true. This includes dump-credential-providers
            // when the input file is missing, and cache-user-context-data with the wrong argument
            // count or a blank argument.
            Environment.ExitCode = EC_UNSUPPORTED_SWITCH;
          }
          finally
          {
            if (ldapTracerConfig.Enabled)
            {
              ldapTracer.Stop();
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Anything thrown by container setup, tracing, the version dump or a handler lands here
        // after the tracer has been stopped; it is printed, passed to the fatal logger, and the
        // process exits with code 1.
        Console.WriteLine("End Execution. EXCEPTION.");
        Console.WriteLine(ex.ToString());
        Environment.ExitCode = EC_EXCEPTION;
        FatalErrorLogger.Fatal(Constants.CurrentAppTitle, Constants.CurrentAppName, ex);
      }
    }

    /// <summary>
    /// Needs exactly three arguments with neither value blank. Otherwise it returns false and Main
    /// falls through to the unsupported-switch exit code rather than reporting a usage error. The
    /// two values go to CreateAndCache unchanged.
    /// </summary>
    private static bool CheckAndHandleCacheUserContextData(IContainer container, string[] args)
    {
      // SelmeRioClientUtility.exe cache-user-context-data {security-identifier} {distinguished-name}
      if (Utilities.HasPositionalArgument(args, 0, "cache-user-context-data")
          && args.Length == 3
          && !String.IsNullOrWhiteSpace(args[1])
          && !String.IsNullOrWhiteSpace(args[2]))
      {
        IUserContextFactory userContextFactory = container.Resolve<IUserContextFactory>();
        userContextFactory.CreateAndCache(args[1], args[2]);
        return true;
      }
      return false;
    }

    private static bool CheckAndHandleDumpCredentialProviders(IContainer container, string[] args)
    {
      // SelmeRioClientUtility.exe dump-credential-providers {input-file-full-path}
      if (Utilities.HasPositionalArgument(args, 0, "dump-credential-providers") && args.Length == 2)
      {
        IFileOperations fileOperations = container.Resolve<IFileOperations>();
        ICredentialProviderInfoCollector resolver = container.Resolve<ICredentialProviderInfoCollector>();

        // When the input file is absent nothing is read or deleted and false is returned, which
        // Main then reports as an unsupported switch.
        if (fileOperations.FileExists(args[1]))
        {
          try
          {
            // The file holds JSON for FindCredProvParams; its provider count, GUIDs and allowed
            // list are passed straight to the collector.
            string json = fileOperations.ReadAllText(args[1], MaxFileOperationAttempts, FileOperationFailedAttemptDelay);
            FindCredProvParams parameters = JsonConvert.DeserializeObject<FindCredProvParams>(json);

            var info = resolver.FindRegisteredCredentialProviders(parameters.ProviderCount, parameters.ProviderGuids, parameters.Allowed);
            // Output goes to a fixed file name in the logs folder as indented JSON.
            string savePath = Path.Combine(Constants.LocalStorage.LogsFolder, "SelmeRioClientUtility_RegisteredCredentialProviders.txt");
            fileOperations.WriteAllText(savePath, JsonConvert.SerializeObject(info, Formatting.Indented), MaxFileOperationAttempts, FileOperationFailedAttemptDelay);
            return true;
          }
          finally
          {
            // Runs on success and on failure, so the input file is removed either way; a parse or
            // collection exception still propagates to Main after the delete and yields exit code
            // 1.
            fileOperations.DeleteFile(args[1]);
          }
        }
      }

      return false;
    }

    private static bool CheckAndHandleCacheSettingsAndReportTelemetry(IContainer container, string[] args)
    {
      // SelmeRioClientUtility.exe cache-settings-and-report-telemetry
      if (Utilities.HasPositionalArgument(args, 0, "cache-settings-and-report-telemetry"))
      {
        // Performs the same refresh, reset and telemetry steps as execute-first-use-tasks, without
        // the user cache. Any exception is printed and logged but not rethrown, and true is still
        // returned, so the exit code stays at its default.
        try
        {
          IGlobalSettingsRepository settingsRepository = container.Resolve<IGlobalSettingsRepository>();
          settingsRepository.Refresh();

          IGarsaviaCredentialProviderStateService stateService = container.Resolve<IGarsaviaCredentialProviderStateService>();
          // The state is reset first and then read; the returned value is discarded, so the read
          // is made only for its side effects.
          stateService.Reset();
          stateService.GetGarsaviaProviderState();

          IClientTelemetryReporter telemetryReporter = container.Resolve<IClientTelemetryReporter>();
          telemetryReporter.ReportIfNeeded();

          Console.WriteLine("Done");
        }
        catch (Exception ex)
        {
          Console.WriteLine("Failed to complete first use tasks.");
          Console.WriteLine(ex.ToString());
          FatalErrorLogger.Fatal(Constants.CurrentAppTitle, Constants.CurrentAppName, ex);
        }
        return true;
      }
      return false;
    }

    private static bool CheckAndHandleExecuteFirstUseTasks(IContainer container, string[] args)
    {
      // SelmeRioClientUtility.exe execute-first-use-tasks
      if (Utilities.HasPositionalArgument(args, 0, "execute-first-use-tasks"))
      {
        // The steps run in sequence inside one try, so an exception stops every later step. It is
        // printed and passed to the fatal logger, and the handler still returns true with the exit
        // code untouched.
        try
        {
          Console.WriteLine("Pulling latest settings for Garsavia For Active Directory...");
          IGlobalSettingsRepository settingsRepository = container.Resolve<IGlobalSettingsRepository>();
          settingsRepository.Refresh();
          Console.WriteLine("Done");

          Console.WriteLine("Synchronize credential provider state...");
          IGarsaviaCredentialProviderStateService stateService = container.Resolve<IGarsaviaCredentialProviderStateService>();
          stateService.Reset();
          stateService.GetGarsaviaProviderState();
          Console.WriteLine("Done");

          Console.WriteLine("Report machine telemetry...");
          IClientTelemetryReporter telemetryReporter = container.Resolve<IClientTelemetryReporter>();
          telemetryReporter.ReportIfNeeded();
          Console.WriteLine("Done");

          Console.WriteLine("Populate user context data cache for up to 10 most recent users of this workstation...");
          IUserContextFactory userContextFactory = container.Resolve<IUserContextFactory>();
          IAdDataAccessProvider adDataAccessProvider = container.Resolve<IAdDataAccessProvider>();
          IWmiQueryProvider wmiQueryProvider = container.Resolve<IWmiQueryProvider>();

          // At most 10 domain user SIDs with local profiles are requested, filtered by the domain
          // SID.
          var usersToRefresh = wmiQueryProvider.GetDomainUsersWithLocalProfiles(adDataAccessProvider.GetDomainAttributes().DomainSid, 10);
          string domainDnsName = adDataAccessProvider.GetDomainAttributes().DomainDnsName;
          string domainNetBiosName = adDataAccessProvider.GetDomainAttributes().DomainNetBiosName;

          foreach (var sid in usersToRefresh)
          {
            // Only samAccountName is requested. The null-conditional chain turns a missing object,
            // attribute or value into null, and such users are skipped without any output line.
            LdapDirectoryObject ldo = adDataAccessProvider.GetObjectBySid(domainDnsName, sid, new []{LdapAttributeNames.SamAccountName});
            string userSamAccountName = ldo?.Attributes[LdapAttributeNames.SamAccountName]?.Value?.AsString();
            if (!string.IsNullOrWhiteSpace(userSamAccountName))
            {
              Console.WriteLine($"\tProcessing user {domainNetBiosName}\\{userSamAccountName}...");
              userContextFactory.CreateAndCache(domainNetBiosName, userSamAccountName);
              Console.WriteLine("\tDone");
            }
          }
          Console.WriteLine("Done");
        }
        catch (Exception ex)
        {
          Console.WriteLine("Failed to complete first use tasks.");
          Console.WriteLine(ex.ToString());
          FatalErrorLogger.Fatal(Constants.CurrentAppTitle, Constants.CurrentAppName, ex);
        }

        return true;
      }

      return false;
    }

    private static bool CheckAndHandleAssignClientId(IContainer container, string[] args)
    {
      // SelmeRioClientUtility.exe assign-client-id
      if (Utilities.HasPositionalArgument(args, 0, "assign-client-id"))
      {
        ILoggerService logger = container.Resolve<ILoggerService>();
        IRegistryOperations registryOperations = container.Resolve<IRegistryOperations>();

        const string msg = "Checking for persistent client identifier";
        logger.Info(LogEventCategory.Invocation, LogEventFunctionalArea.Unspecified, msg);
        Console.WriteLine(msg);

        // A blank or whitespace value counts as absent, so the identifier is generated once and
        // kept unchanged on later runs.
        string clientId = registryOperations.ReadStringFromHKLM(Constants.LocalStorage.CurrentRegistryRoot, "ClientId", string.Empty);
        if (string.IsNullOrWhiteSpace(clientId))
        {
          // Format N gives 32 hex digits with no hyphens or braces.
          clientId = Guid.NewGuid().ToString("N");

          string message = "Assigning persistent client identifier: " + clientId;
          logger.Info(LogEventCategory.Invocation, LogEventFunctionalArea.Unspecified, message);
          Console.WriteLine(message);

          registryOperations.WriteStringToHKLM(Constants.LocalStorage.CurrentRegistryRoot, "ClientId", clientId);
        }
        else
        {
          string message = "Persistent client identifier exists: " + clientId;
          logger.Info(LogEventCategory.Invocation, LogEventFunctionalArea.Unspecified, message);
          Console.WriteLine(message);
        }

        return true;
      }

      return false;
    }

    private static bool CheckAndHandleSetLogVerbosity(IContainer container, string[] args)
    {
      // SelmeRioClientUtility.exe set-log-verbosity Off | Error | Verbose
      if (Utilities.HasPositionalArgument(args, 0, "set-log-verbosity"))
      {
        ILoggerService logger = container.Resolve<ILoggerService>();
        IFileOperations fileOperations = container.Resolve<IFileOperations>();

        // Exactly one value must follow the switch; any other argument count is reported as
        // missing and sets exit code 7.
        if (args.Length == 2)
        {
          // Parsing ignores case, so verbose and Verbose both match.
          if (Enum.TryParse(args[1], true, out LogVerbosity logVerbosity))
          {
            // Only the verbosity is set; the config is serialized with the shared serializer
            // settings and written to the logging config file.
            GarsaviaLoggingConfig logConfig = new GarsaviaLoggingConfig
                                            {
                                              Verbosity = logVerbosity
                                            };
            string json = JsonConvert.SerializeObject(logConfig, JsonHelpers.GetSerializerSettings(Formatting.Indented));
            fileOperations.WriteAllText(Constants.LocalStorage.LoggingConfigFile, json);
          }
          else
          {
            string msg = "Invalid log verbosity value.";
            logger.Warn(LogEventCategory.Invocation, LogEventFunctionalArea.Logging, msg);
            Console.WriteLine(msg);
            Environment.ExitCode = EC_INVALID_VERBOSITY;
          }
        }
        else
        {
          string msg = "Missing log verbosity value.";
          logger.Warn(LogEventCategory.Invocation, LogEventFunctionalArea.Logging, msg);
          Console.WriteLine(msg);
          Environment.ExitCode = EC_NO_VERBOSITY;
        }

        return true;
      }

      return false;
    }

    private static bool CheckAndHandleDumpProxySettings(IContainer container, string[] args)
    {
      // SelmeRioClientUtility.exe show-proxy
      if (Utilities.HasPositionalArgument(args, 0, "show-proxy"))
      {
        ILoggerService logger = container.Resolve<ILoggerService>();
        IClientMachinePersistentSettings settingsRepository = container.Resolve<IClientMachinePersistentSettings>();

        // The password is overwritten with asterisks of the same length before serialization, so
        // an 8-character password prints as ********; an empty or whitespace password is left as
        // is.
        SelmeRioProxySettings settings = settingsRepository.LocalSettings.ProxySettings;

        // mask the password if it exists.
        if (!string.IsNullOrWhiteSpace(settings.Password))
        {
          settings.Password = new string('*', settings.Password.Length);
        }

        string message = JsonConvert.SerializeObject(settings, Formatting.Indented);

        // The same masked JSON goes to both the log and the console.
        logger.Info(LogEventCategory.Invocation, LogEventFunctionalArea.Unspecified, message);

        Console.WriteLine(message);

        return true;
      }

      return false;
    }

    private static bool CheckAndHandleImportSettings(IContainer container, string[] args)
    {
      // SelmeRioClientUtility.exe import-settings YAML_FILENAME
      if (Utilities.HasPositionalArgument(args, 0, "import-settings"))
      {
        ILoggerService logger = container.Resolve<ILoggerService>();

        // The file name is trimmed before import. Each returned error is logged as a warning and
        // printed, and any error gives exit code 4, while an empty list leaves the code at 0.
        if (args.Length == 2)
        {
          IClientSettingsImporter clientSettingsImporter = container.Resolve<IClientSettingsImporter>();
          var errors = clientSettingsImporter.Import(args[1].Trim());
          if (errors.Any())
          {
            foreach (string error in errors)
            {
              logger.Warn(LogEventCategory.Invocation, LogEventFunctionalArea.Settings, error);
              Console.WriteLine(error);
            }
            Environment.ExitCode = EC_IMPORT_FILE_ERRORS;
          }
        }
        else
        {
          string message = "Missing YAML filename.";
          logger.Warn(LogEventCategory.Invocation, LogEventFunctionalArea.Settings, message);
          Console.WriteLine(message);
          Environment.ExitCode = EC_IMPORT_YAML_FILENAME_MISSING;
        }

        return true;
      }

      return false;
    }

    private static bool CheckAndHandleEnsureSchemaVersion(IContainer container, string[] args)
    {
      // SelmeRioClientUtility.exe ensure-schema-version #

      // Based on the inputs given, ensures that the current AD schema version is greater than or equal to the given schema version.
      // TRUE = compatible | FALSE = not compatible or computer not on a domain

      if (Utilities.HasPositionalArgument(args, 0, "ensure-schema-version"))
      {
        ILoggerService logger = container.Resolve<ILoggerService>();

        // All three conditions must hold: exactly one value, an integer, and not negative. For
        // example, ensure-schema-version -1 or ensure-schema-version abc gives exit code 6.
        if (args.Length == 2 && int.TryParse(args[1], out int minimumSchemaVersion) && minimumSchemaVersion >= 0)
        {
          bool okToContinue;

          // ensure that domain environment exists before continuing.
          IWmiQueryProvider wmiQueryProvider = container.Resolve<IWmiQueryProvider>();

          // Outside a domain, the directory lookup is skipped and the result counts as
          // incompatible.
          if (wmiQueryProvider.IsDomainJoined())
          {
            try
            {
              // get the current schema version from AD and determine if it works with my own schema version requirement.
              int feSchemaVersion = GetGarsaviaSettingsSchemaVersionFromAd(container);

              // Example: a required 4 with a found 5 passes, while a required 6 with a found 5
              // fails.
              string message = $"Expected min schema version: [{minimumSchemaVersion}]. Current domain schema version: [{feSchemaVersion}].";
              logger.Info(LogEventCategory.Invocation, LogEventFunctionalArea.Runtime, message);

              // FE installed must be >= what I need.
              okToContinue = (feSchemaVersion >= minimumSchemaVersion);
            }
            catch (Exception ex)
            {
              // A lookup exception is logged and treated as incompatible rather than being passed
              // on to Main.
              okToContinue = false;

              logger.Error(LogEventCategory.Invocation, LogEventFunctionalArea.Runtime, ex, $"Unable to determine schema version.");
            }
          }
          else
          {
            string message = "Computer is not joined to a domain.";
            logger.Warn(LogEventCategory.Invocation, LogEventFunctionalArea.Runtime, message);
            Console.WriteLine(message);

            okToContinue = false;
          }

          // Every failure path, including the not-domain-joined one, ends here with the same
          // message and exit code 5; success leaves the code at 0.
          if (!okToContinue)
          {
            // bad or unknown schema version on the AD environment for this machine.
            const string message = "No compatible Domain Controllers found on domain.";
            logger.Error(LogEventCategory.Invocation, LogEventFunctionalArea.Runtime, message);
            Console.WriteLine(message);

            Environment.ExitCode = EC_NO_COMPATIBLE_DCS;
          }
        }
        else
        {
          // missing a schema version to check
          const string message = "Missing the expected minimum schema version to check.";
          logger.Error(LogEventCategory.Invocation, LogEventFunctionalArea.Runtime, message);
          Console.WriteLine(message);

          Environment.ExitCode = EC_NO_SCHEMA_SPECIFIED;
        }

        return true;
      }

      return false;
    }

    /// <summary>
    /// Searches the versioned global-settings containers first, version 5 then 4, then two older
    /// containers, and returns the first version found or -1. The location variable records which
    /// container was being checked, for use in the warning and success messages.
    /// </summary>
    private static int GetGarsaviaSettingsSchemaVersionFromAd(IContainer container)
    {
      // NOTE: we expect that if this method is called, then the machine is domain joined.
      // NOTE: we first check for the V5 settings location, then the V4, which is the known Schema locations for Garsavia.

      // get services for this operation.
      ILoggerService logger = container.Resolve<ILoggerService>();
      IAdDataAccessProvider adDataAccessProvider = container.Resolve<IAdDataAccessProvider>();

      // track version if it exists.
      int? schemaVersionInAd = null;
      string location = string.Empty;

      try
      {
        location = "GlobalSettings";
        // The loop breaks on the first container that yields a version, so 5 wins over 4; a
        // container that exists but gives no readable version lets the search continue to 4.
        for (int v = 5; v >= 4; v--)
        {
          var containerId = AdContainerId.GarsaviaGlobalSettingsVersion(null, v);
          logger.Debug(LogEventCategory.Object, LogEventFunctionalArea.Discovery, $"Checking for {containerId.DistinguishedName}");
          // if this container exists
          if (adDataAccessProvider.ObjectExists(containerId.DistinguishedName.ToString()))
          {
            // find the settings schema version in that container
            schemaVersionInAd = ExtractSchemaVersionFromContainer(adDataAccessProvider, logger, containerId);

            // no need to look further once found.
            if (schemaVersionInAd.HasValue)
            {
              break;
            }
          }
        }

        // if not already found, then look for V3 uninstalled settings.
        if (!schemaVersionInAd.HasValue)
        {
          // These older containers are tried only when neither versioned container gave a value,
          // and the second only when the first also gave none.
          location = "Garsavia";
          schemaVersionInAd = ExtractSchemaVersionFromContainer(adDataAccessProvider, logger, AdContainerId.Garsavia());

          // if still not found, then look for legacy settings.
          if (!schemaVersionInAd.HasValue)
          {
            location = "GarriRex";
            schemaVersionInAd = ExtractSchemaVersionFromContainer(adDataAccessProvider, logger, AdContainerId.GarriRex());
          }
        }
      }
      catch (Exception)
      {
        // Exceptions from the versioned-container check are logged with the location and rethrown;
        // ExtractSchemaVersionFromContainer catches its own, so its failures never reach this
        // block.
        logger.Warn(LogEventCategory.Object, LogEventFunctionalArea.Discovery, $"Encountered exception while looking for Garsavia settings in {location} container");
        throw;
      }

      // if still not found, then no schema version exists in AD.
      Int32 returnResult;
      if (schemaVersionInAd.HasValue)
      {
        logger.Debug(LogEventCategory.Object, LogEventFunctionalArea.Discovery, $"Found settings in {location} container.");
        returnResult = schemaVersionInAd.Value;
      }
      else
      {
        logger.Info(LogEventCategory.Object, LogEventFunctionalArea.Discovery, "Garsavia Settings missing.");
        // -1 is below any accepted minimum, since minimums are at least 0, so missing settings
        // always count as incompatible.
        returnResult = -1;
      }

      return returnResult;
    }
    /// <summary>
    /// Returns the Version from the payload read at the container's distinguished name, or null
    /// when the object is absent, the payload is null or any exception occurs. Exceptions are
    /// logged at debug level only, so callers see a failed read as not found.
    /// </summary>
    private static int? ExtractSchemaVersionFromContainer(IAdDataAccessProvider adDataAccessProvider, ILoggerService logger, AdContainerId containerId)
    {
      int? foundVersion;

      try
      {
        logger.Debug(LogEventCategory.Object, LogEventFunctionalArea.Discovery, $"Checking for {containerId.DistinguishedName}");
        if (adDataAccessProvider.ObjectExists(containerId.DistinguishedName.ToString()))
        {
          // if V4 or above
          var settings = adDataAccessProvider.ReadUrlPayload<SelmeRioSharedSettingsVersioned>(containerId.DistinguishedName.ToString());
          foundVersion = settings?.Version;
        }
        else
        {
          foundVersion = null;
        }
      }
      catch (Exception x)
      {
        logger.Debug(LogEventCategory.Object, LogEventFunctionalArea.Discovery, $"Error finding Garsavia Settings: {x}");
        foundVersion = null;
      }

      return foundVersion;
    }
  }
}
