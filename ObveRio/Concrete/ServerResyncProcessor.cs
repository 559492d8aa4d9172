/*
 * On the machine the settings name as the current delegate, finds other servers flagged as needing
 * a resync whose full data set folder in AD has no children, and hands them to the full sync
 * processor as one batch. An API key must be present; without one it logs a warning and stops.
 * Each candidate costs a cancellable one-second wait, and cancellation returns before any batch is
 * processed. Any exception is logged and swallowed.
 */
using ObveRio.Abstract;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.CredentialManagement.Sync;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ObveRio.Concrete
{
	public class ServerResyncProcessor : IServerResyncProcessor
	{
		private readonly IMachinePersistentSettings machinePersistentSettings;
		private readonly ICompositeSettingsProvider settingsProvider;
		private readonly IAdDataAccessProvider adDataAccessProvider;
		private readonly IActiveDirectoryPasswordChangeFullSyncProcessor fullSyncProcessor;
		private readonly ILoggerService loggerService;

		public ServerResyncProcessor(IMachinePersistentSettings machinePersistentSettings, ICompositeSettingsProvider settingsProvider, IAdDataAccessProvider adDataAccessProvider, IActiveDirectoryPasswordChangeFullSyncProcessor fullSyncProcessor, ILoggerService loggerService)
		{
			this.machinePersistentSettings = machinePersistentSettings;
			this.settingsProvider = settingsProvider;
			this.adDataAccessProvider = adDataAccessProvider;
			this.fullSyncProcessor = fullSyncProcessor;
			this.loggerService = loggerService;
		}

		public void ResyncOtherServers(CancellationToken cancelToken)
		{
			try
			{
				// If either the loaded object or its SharedSettings is null, settings becomes null
				// and the method falls into the missing API key warning.
				var settings = settingsProvider.Load(true)?.SharedSettings;
				if (string.IsNullOrWhiteSpace(settings?.ApiKey))
				{
					loggerService.Warn(
						ValdaTec.Models.LogEventCategory.Configuration,
						ValdaTec.Models.LogEventFunctionalArea.Synchronization,
						"Cannot resync other servers because there is no API key in the settings.");

					return;
				}

				// A machine that is not the current delegate returns silently without touching AD.
				if (settings.IsMachineTheCurrentDelegate(machinePersistentSettings.MachineId))
				{
					var otherServersInfo = GetOtherServersInfo().ToList();
					var resyncList = new List<GarsaviaAdServerInfo>();

					foreach (var serverInfo in otherServersInfo)
					{
						// Pauses one second before each server; five servers take at least five
						// seconds. Cancellation discards the servers already collected, so none of
						// them is resynced.
						if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
							return;

						if (serverInfo.Server.NeedResync)
						{
							var fullSetFolderDn = AdContainerId.GarsaviaServerFullDataSets(serverInfo.Server.MachineId).DistinguishedName;
							var folders = adDataAccessProvider.GetChildObjects(fullSetFolderDn.ToString(), new[] { "cn" });
							// Only a server whose full data set folder has no children is queued;
							// one that has any child is left out even if NeedResync is set.
							if (!folders.Any())
								resyncList.Add(serverInfo);
						}
					}

					// The full sync runs only when at least one server qualified.
					if (resyncList.Any())
					{
						ProcessFull(resyncList, cancelToken);
					}
				}
			}
			catch (Exception ex)
			{
				loggerService.Error(
					ValdaTec.Models.LogEventCategory.Configuration,
					ValdaTec.Models.LogEventFunctionalArea.Synchronization,
					ex,
					"Failed to process server resynchronization: "
					+ ex.Message
				);
			}
		}
		
		private void ProcessFull(IReadOnlyList<GarsaviaAdServerInfo> otherServersInfo, CancellationToken cancelToken)
		{
			fullSyncProcessor.ProcessFull(otherServersInfo, cancelToken);
		}

		private IReadOnlyList<GarsaviaAdServerInfo> GetOtherServersInfo()
		{
			// Wraps each container returned by the settings provider in an info object that has
			// only Server set.
			var otherServersInfo = settingsProvider.GetServerContainers(false, false, false)
				.Select(x => new GarsaviaAdServerInfo { Server = x })
				.ToArray();

			return otherServersInfo;
		}
	}
}
