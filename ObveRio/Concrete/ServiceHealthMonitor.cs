/*
 * Checks the health of a domain controller service. Connectivity to the external network and to AD
 * is checked at start and on demand. The periodic checkup also ingests the filter driver log, and
 * validates configuration only when both connectivity checks pass. ServiceStarting subscribes to
 * the deferred API call queue events and forwards stalls and resumes to the health status
 * reporter. ServiceStopping sets a flag and unsubscribes under the same lock that ShutdownImminent
 * reads. Every check is skipped once stopping has begun or NTDS is not running.
 */
using ObveRio.Abstract;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Management;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.Events;
using ValdaTec.Models.GarsaviaApi;
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using ValdaTec.Models;
using ValdaTec.Models.Ldap;

namespace ObveRio.Concrete
{
	public class ServiceHealthMonitor : IServiceHealthMonitor
	{
		private readonly IConfigurationValidator configurationValidator;
		private readonly IExternalNetworkAccessChecker externalNetworkAccessChecker;
		private readonly IActiveDirectoryAccessChecker adAccessChecker;
		private readonly IFilterLogIngester filterLogIngester;
		private readonly Func<IServiceController> serviceControllerFactory;
		private readonly ILoggerService loggerService;
		private readonly IDeferredApiCallProvider deferredApiCallProvider;
		private readonly IServiceHealthStatusReporter healthStatusReporter;
		/// <summary>
		/// Read and written only under syncObject; once set to true it is never reset here.
		/// </summary>
		private bool serviceStopping = false;
		private readonly object syncObject = new object();

		public ServiceHealthMonitor(IConfigurationValidator configurationValidator, IExternalNetworkAccessChecker externalNetworkAccessChecker, IActiveDirectoryAccessChecker adAccessChecker, IFilterLogIngester filterLogIngester, Func<IServiceController> serviceControllerFactory, ILoggerService loggerService, IDeferredApiCallProvider deferredApiCallProvider, IServiceHealthStatusReporter healthStatusReporter)
		{
			this.configurationValidator = configurationValidator;
			this.externalNetworkAccessChecker = externalNetworkAccessChecker;
			this.adAccessChecker = adAccessChecker;
			this.filterLogIngester = filterLogIngester;
			this.serviceControllerFactory = serviceControllerFactory;
			this.loggerService = loggerService;
			this.deferredApiCallProvider = deferredApiCallProvider;
			this.healthStatusReporter = healthStatusReporter;
		}

		public void ServiceStarting()
		{
			// The handlers are attached before the first connectivity check, so queue events
			// raised during startup are already forwarded.
			deferredApiCallProvider.QueuePushStalled += DeferredApiCallProviderOnQueuePushStalled;
			deferredApiCallProvider.QueuePushCompleted += DeferredApiCallProviderOnQueuePushCompleted;

			PerformConnectivityCheck();
		}
		
		public void ServiceStopping()
		{
			lock (syncObject)
			{
				serviceStopping = true;
				// Unsubscribing inside the lock means no check can see a false stopping flag after
				// the handlers are gone.
				deferredApiCallProvider.QueuePushStalled -= DeferredApiCallProviderOnQueuePushStalled;
				deferredApiCallProvider.QueuePushCompleted -= DeferredApiCallProviderOnQueuePushCompleted;
			}
		}
		
		public void PerformConnectivityCheck()
		{
			if (ShutdownImminent())
			{
				loggerService.Info(ValdaTec.Models.LogEventCategory.Health, ValdaTec.Models.LogEventFunctionalArea.Network,
					"Skipping connectivity check - shutdown is imminent.");
				return;
			}

			CheckExternalConnectivity();
			CheckActiveDirectoryAccess();
		}
		
		public void PerformCheckup(CancellationToken cancelToken)
		{
			if (ShutdownImminent())
			{
				loggerService.Info(ValdaTec.Models.LogEventCategory.Health, ValdaTec.Models.LogEventFunctionalArea.Network,
					"Skipping health check - shutdown is imminent.");
				return;
			}

			// Cancellation is tested only before and after the slower checks, not between them.
			if (cancelToken.IsCancellationRequested)
				return;

			CheckFilterDriverLog();

			// Both results are stored first, so the AD check runs even when external connectivity
			// fails.
			var externalConnectivityOk = CheckExternalConnectivity();

			var adAccessOk = CheckActiveDirectoryAccess();

			if (cancelToken.IsCancellationRequested)
				return;

			// Configuration is validated only when both the network and AD are reachable, because
			// validation depends on both.
			if (externalConnectivityOk && adAccessOk)
			{
				CheckConfiguration();
			}
		}

		private bool ShutdownImminent()
		{
			lock (syncObject)
			{
				// The service status query runs while the lock is held, so ServiceStopping waits
				// for it to finish.
				return serviceStopping || !IsNtdsRunning();
			}
		}

		private bool CheckActiveDirectoryAccess()
		{
			var reason = adAccessChecker.Check();
			// A null or blank reason means success; any other text counts as a failure.
			if (!string.IsNullOrWhiteSpace(reason))
			{
				return false;
			}

			return true;
		}
		
		private bool CheckFilterDriverLog()
		{
			var errorFound = filterLogIngester.Ingest();
			return !errorFound;
		}

		private bool CheckExternalConnectivity()
		{
			var status = externalNetworkAccessChecker.Check();

			if (status.HadProblems)
			{
				return false;
			}

			return true;
		}
		
		private bool CheckConfiguration()
		{
			var validationErrors = configurationValidator.Validate();

			// Any validation error at all makes the result false.
			if (validationErrors.Any())
			{
				return false;
			}

			return true;
		}

		private bool IsNtdsRunning()
		{
			try
			{
				using (var serviceController = serviceControllerFactory())
				{
					// NTDS is the Windows service that runs Active Directory Domain Services.
					serviceController.ServiceName = "NTDS";
					return serviceController.Status == ServiceControllerStatus.Running;
				}
			}
			catch (Exception ex)
			{
				loggerService.Error(
					ValdaTec.Models.LogEventCategory.Health,
					ValdaTec.Models.LogEventFunctionalArea.Network,
					ex,
					"Unable to check status of NTDS: " + ex.Message
				);

				// When the status cannot be read, NTDS is treated as running, so checks continue
				// instead of being skipped.
				return true;
			}
		}

		private void DeferredApiCallProviderOnQueuePushCompleted(object sender, EventArgs e)
		{
			// The reporter is told that the queue has resumed after a stall.
			healthStatusReporter.ReportDacQueueResumed();
		}

		private void DeferredApiCallProviderOnQueuePushStalled(object sender, DeferredApiCallQueueItemEventArgs e)
		{
			healthStatusReporter.ReportDacQueueStalled(e.ContainerDn, e.Record, (HttpResponse<object>)e.Response);
		}
	}
}
