/*
 * Collects telemetry about this domain controller and sends it through the API client, but only
 * once the shared settings say initial setup is complete. Report loads the settings, builds the
 * data with GetTelemetryData and sends it. Any exception from loading, gathering or sending is
 * logged and swallowed, so the caller never sees a failure. The data combines system info from the
 * base class with this machine's id, its local DNS host name and a delegate label read from the AD
 * server container named in the settings.
 */
using ObveRio.Abstract;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Concrete;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using System;

namespace ObveRio.Concrete
{
	public class DomainControllerTelemetryReporter : TelemetryReporterBase, IDomainControllerTelemetryReporter
	{
		private readonly IGarsaviaApiClient garsaviaApiClient;
		private readonly IMachinePersistentSettings machinePersistentSettings;
		private readonly IAdDataAccessProvider adDataAccessProvider;


		/// <summary>
		/// Most dependencies go to the base class, which supplies the logger, settingsProvider, dns
		/// and processRunnerFactory used below; only three are kept here.
		/// </summary>
		public DomainControllerTelemetryReporter(ILoggerService logger, IReadOnlySharedSettingsProvider settingsProvider, 
			IGarsaviaApiClient garsaviaApiClient, IWmiQueryProvider wmiQueryProvider,
			 IMachinePersistentSettings machinePersistentSettings, IDns dns, IAdDataAccessProvider adDataAccessProvider, 
			 Func<IExternalProcessRunner> processRunnerFactory, IRegistryOperations registryOperations)
			: base(logger, settingsProvider, dns, wmiQueryProvider, processRunnerFactory, registryOperations)
		{
			this.garsaviaApiClient = garsaviaApiClient;
			this.machinePersistentSettings = machinePersistentSettings;
			this.adDataAccessProvider = adDataAccessProvider;
		}

		public void Report()
		{
			try
			{
				logger.Debug(LogEventCategory.Telemetry, LogEventFunctionalArea.Tasks, GetType().Name + ".Report - Load settings");
				var settings = settingsProvider.Load();

				// Null settings or incomplete setup sends nothing, and logs nothing beyond the
				// first debug line.
				if (settings?.InitialSetupComplete == true)
				{
					logger.Debug(LogEventCategory.Telemetry, LogEventFunctionalArea.Tasks, GetType().Name + ".Report - Get telemetry data");
					var telemetryData = GetTelemetryData(settings);

					logger.Debug(LogEventCategory.Telemetry, LogEventFunctionalArea.Tasks, GetType().Name + ".Report - Send telemetry data");
					garsaviaApiClient.SendTelemetry(telemetryData);
				}
			}
			catch (Exception ex)
			{
				logger.Error(LogEventCategory.Telemetry, LogEventFunctionalArea.Tasks, ex, "Something happened when gathering or sending telemetry data.");
			}
		}

		private DomainControllerTelemetryData GetTelemetryData(SelmeRioSharedSettings settings)
		{
			// The label stays "UNKNOWN" when there is no delegate id, when the container is not in
			// AD, or when its payload reads as null.
			var currentDelegateName = "UNKNOWN";
			var delegateMachineId = settings?.General.DelegateServerMachineId;
			// A blank or whitespace-only id skips the AD lookup entirely instead of building a
			// container id from it.
			var delegateContainer = string.IsNullOrWhiteSpace(delegateMachineId) ? null : AdContainerId.GarsaviaServer(delegateMachineId);

			// Getting the container out of AD is optional. The rest of this method must be resilient in the case
			// that the info is not found.
			if (delegateContainer != null && adDataAccessProvider.ObjectExists(delegateContainer.DistinguishedName.ToString()))
			{
				logger.Debug(LogEventCategory.Telemetry, LogEventFunctionalArea.Tasks, GetType().Name + ".GetTelemetryData - Read server container");
				var serverObject = adDataAccessProvider.ReadUrlPayload<GarsaviaAdServer>(delegateContainer.DistinguishedName.ToString());
				if (serverObject != null)
				{
					// For example, a server named "DC01" with machine id "abc" gives "DC01 [abc]".
					currentDelegateName = $"{serverObject.ServerName} [{serverObject.MachineId}]";
				}
			}

			logger.Debug(LogEventCategory.Telemetry, LogEventFunctionalArea.Tasks, GetType().Name + ".GetTelemetryData - Load system info");
			// The factory is called on every report, so each run gets its own process runner.
			var sysInfo = Utilities.LoadSystemInfo(processRunnerFactory(), logger);

			logger.Debug(LogEventCategory.Telemetry, LogEventFunctionalArea.Tasks, GetType().Name + ".GetTelemetryData - Create telemetry data");
			var telemetryData = CreateTelemetryData<DomainControllerTelemetryData>(sysInfo);
			telemetryData.ServerId = machinePersistentSettings.MachineId;

			logger.Debug(LogEventCategory.Telemetry, LogEventFunctionalArea.Tasks, GetType().Name + ".GetTelemetryData - Get DNS host name");
			telemetryData.ServerName = dns.GetLocalHostName();

			telemetryData.CurrentDelegate = currentDelegateName;
			// The value is looked up under the key "OS Configuration" in the system info loaded
			// above.
			telemetryData.OsConfiguration = GetSysInfoValue(sysInfo, "OS Configuration");
			return telemetryData;
		}		
	}
}
