/*
 * Records a heartbeat by stamping the current time into the server container that is built from
 * the persisted machine id. Pulse checks that the container object exists, reads its
 * GarsaviaAdServer payload, sets LastHeartbeat and writes the payload back. Pulse lets no
 * exception out: a missing container and any thrown exception are only logged as warnings.
 */
using ObveRio.Abstract;
using System;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ObveRio.Concrete
{
	public class ServiceHeartbeatProvider : IServiceHeartbeatProvider
	{
		private readonly IAdDataAccessProvider adDataAccessProvider;
		private readonly IMachinePersistentSettings persistentSettings;
		private readonly IDateTimeProvider dateTimeProvider;
		private readonly ILoggerService loggerService;
		public ServiceHeartbeatProvider(IAdDataAccessProvider adDataAccessProvider, IMachinePersistentSettings persistentSettings, IDateTimeProvider dateTimeProvider, ILoggerService loggerService)
		{
			this.adDataAccessProvider = adDataAccessProvider;
			this.persistentSettings = persistentSettings;
			this.dateTimeProvider = dateTimeProvider;
			this.loggerService = loggerService;
		}

		public void Pulse()
		{
			try
			{
				// The same distinguished name, turned into a string, is the key for the existence
				// check, the read and the write below.
				var machineContainer = AdContainerId.GarsaviaServer(persistentSettings.MachineId);
				// A missing container only logs a warning and returns; nothing here creates it.
				if (!adDataAccessProvider.ObjectExists(machineContainer.DistinguishedName.ToString()))
				{
					loggerService.Warn(
						ValdaTec.Models.LogEventCategory.Configuration,
						ValdaTec.Models.LogEventFunctionalArea.Network,
						$"Attempting to pulse service heartbeat, but the container {machineContainer.DistinguishedName} does not exist. " +
						"This should have been created on service startup."
					);

					return;
				}

				// Only LastHeartbeat is changed, with the time taken from the injected date
				// provider; the rest of the payload read here is written back unchanged.
				var serverInfo = adDataAccessProvider.ReadUrlPayload<GarsaviaAdServer>(machineContainer.DistinguishedName.ToString());
				serverInfo.LastHeartbeat = dateTimeProvider.Now;
				adDataAccessProvider.WriteUrlPayload(machineContainer.DistinguishedName.ToString(), serverInfo);
			}
			catch (Exception ex)
			{
				// A failure in the lookup, the read or the write becomes a warning that carries
				// only the exception message.
				loggerService.Warn(
					ValdaTec.Models.LogEventCategory.Configuration,
					ValdaTec.Models.LogEventFunctionalArea.Network,
					"Unable to pulse service heartbeat: " +
					ex.Message
				);
			}
		}
	}
}
