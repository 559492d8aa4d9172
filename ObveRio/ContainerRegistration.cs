using System;
using Autofac;
using ObveRio.Abstract;
using ObveRio.Concrete;
using ObveRio.Concrete.RemoteCommandExecutors;
using ObveRio.Concrete.RequestProcessors;
using ObveRio.Concrete.ServiceDaemons;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Concrete.ActiveDirectory;
using ValdaTec.Concrete.DataStorage;
using ValdaTec.Models;
using ValdaTec.Models.RemoteCommands;

namespace ObveRio
{
	public static class ContainerRegistration
	{
		public static IContainer RegisterServices()
		{
			var builder = new ContainerBuilder();

			builder.RegisterModule<SharedCodeContainerModule>();
			builder.RegisterModule<LoggerModule>();

			builder.RegisterType<AdAccessIssueHealthStatusReporter>()
				.As<IAdAccessIssueStatusReporter>().InstancePerDependency();
			
			builder.RegisterType<CpmMonitoredUserEnumerator>().As<ICpmMonitoredUserEnumerator>()
				.SingleInstance();
			builder.RegisterType<ValdaTec.Concrete.GarsaviaSdkWrapper>().As<IGarsaviaSdk>().SingleInstance();
			builder.RegisterType<ObveRioRelay>().As<IObveRioRelay>().InstancePerLifetimeScope();
			builder.RegisterType<ObveRioRequestHandler>().As<IObveRioRequestHandler>()
				.InstancePerLifetimeScope();
			builder.RegisterType<ObveRio>().ExternallyOwned();

			builder.RegisterType<UnknownRequestProcessor>().InstancePerDependency();
			builder.RegisterType<PasswordFilterRequestProcessor>()
				.Keyed<IRequestProcessor>("03fda3d8-c0d8-4de0-98d1-6b053a6f80f2")
				.InstancePerDependency();
			builder.RegisterType<InitializeChangeNotifyRequestProcessor>()
				.Keyed<IRequestProcessor>("fdc9a847-2a28-4d32-afc7-ea412d22a4fb")
				.InstancePerDependency();
			builder.RegisterType<ChangePasswordNotifyRequestProcessor>()
				.Keyed<IRequestProcessor>("c86fc8ca-2d77-452f-8f27-80c551774a53")
				.InstancePerDependency();

			builder.Register(c =>
				{
					var ctx = c.Resolve<IComponentContext>();
					return new Func<string, IRequestProcessor>(contentType =>
					{
						if (ctx.TryResolveKeyed(contentType, typeof(IRequestProcessor), out object processor))
							return processor as IRequestProcessor;
						return ctx.Resolve<UnknownRequestProcessor>();
					});
				}
			);

			builder.RegisterType<PullLogsCommandExecutor>()
				.Keyed<IRemoteCommandExecutor>(RemoteCommandKind.PullLogs).InstancePerDependency();
			builder.Register(c =>
				{
					var ctx = c.Resolve<IComponentContext>();
					return new Func<RemoteCommandKind, IRemoteCommandExecutor>(commandType =>
					{
						if (ctx.TryResolveKeyed(commandType, typeof(IRemoteCommandExecutor), out object commandExecutor))
							return commandExecutor as IRemoteCommandExecutor;
						throw new Exception(string.Format("Unresolvable service request for {0} keyed by {1}.", nameof(IRemoteCommandExecutor),
							commandType));
					});
				}
			);

			builder.RegisterType<CredentialSynchronizationDaemon>().As<IDaemon>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<ContinuousPasswordProtectionDaemon>().As<IDaemon>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<DelayedRemediationDaemon>().As<IDaemon>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<UsageReporterDaemon>().As<IDaemon>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<UserCredentialMonitorStatusSynchronizerDaemon>().As<IDaemon>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<GarbageCollectionDaemon>().As<IDaemon>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<LogCleanupDaemon>().As<IDaemon>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<DeferredApiCallProcessorDaemon>().As<IDaemon>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<ServiceHealthDaemon>().As<IDaemon>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<PeriodicSummaryEmailDaemon>().As<IDaemon>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<DomainPasswordPolicyReplicatorDaemon>().As<IDaemon>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<AlertQueuePublishDaemon>().As<IDaemon>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<TelemetryReportingDaemon>().As<IDaemon>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<AccountStatusDaemon>().As<IDaemon>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<TrashedContainerDisposalDaemon>().As<IDaemon>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<RemoteOperationDaemon>().As<IDaemon>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<RemoteOperationProcessorDaemon>().As<IDaemon>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<PasswordChangeServerNotifier>().As<IPasswordChangeServerNotifier>().InstancePerDependency();

			builder.RegisterType<ObveRioCore>().As<IObveRioCore>().InstancePerDependency().ExternallyOwned();

			builder.RegisterType<ServerResyncProcessor>().As<IServerResyncProcessor>().InstancePerDependency();
			builder.RegisterType<PasswordChangeDeltaIngester>().As<IPasswordChangeDeltaIngester>().InstancePerDependency();
			builder.RegisterType<PasswordChangeFullDataIngester>().As<IPasswordChangeFullDataIngester>().InstancePerDependency();
			builder.RegisterType<ContinuousMonitoringCycleProvider>().As<IContinuousMonitoringCycleProvider>().InstancePerDependency();
			builder.RegisterType<CompromiseRemediationProvider>().As<ICompromiseRemediationProvider>().InstancePerDependency();
			builder.RegisterType<DelayedRemediationProcessor>().As<IDelayedRemediationProcessor>().InstancePerDependency();
			builder.RegisterType<UsageReporter>().As<IUsageReporter>().InstancePerDependency();
			builder.RegisterType<CredStoreMigrator>().As<ICredStoreMigrator>().InstancePerDependency();
			builder.RegisterType<UserCredentialMonitorStatusSynchronizerProvider>().As<IUserCredentialMonitorStatusSynchronizerProvider>()
				.InstancePerDependency();
			builder.RegisterType<ServiceHealthMonitor>().As<IServiceHealthMonitor>().SingleInstance();
			builder.RegisterType<ServiceHeartbeatProvider>().As<IServiceHeartbeatProvider>().SingleInstance();
			builder.RegisterType<PeriodicSummaryEmailRunner>().As<IPeriodicSummaryEmailRunner>().InstancePerDependency();
			builder.RegisterType<ServerHealthDataSynchronizer>().As<IServerHealthDataSynchronizer>().InstancePerDependency();
			builder.RegisterType<FilterLogIngester>().As<IFilterLogIngester>().InstancePerDependency();
			builder.RegisterType<CredentialCacheRebuilder>().As<ICredentialCacheRebuilder>().InstancePerDependency();
			builder.RegisterType<GarsaviaAlertQueue>().As<IGarsaviaAlertQueue>().SingleInstance();
			builder.RegisterType<DeletedEntityCleanup>().As<IDeletedEntityCleanup>().InstancePerDependency();
			builder.RegisterType<DelayedRemediationCompromiseChecker>().As<IDelayedRemediationCompromiseChecker>().InstancePerDependency();
			builder.RegisterType<AccountStatusSynchronizer>().As<IAccountStatusSynchronizer>().InstancePerDependency();
			builder.RegisterType<DomainControllerTelemetryReporter>().As<IDomainControllerTelemetryReporter>().InstancePerDependency();
			builder.RegisterType<TrashedContainerDisposer>().As<ITrashedContainerDisposer>().SingleInstance();
			builder.RegisterType<DataCachingPolicy>().As<IDataCachingPolicy>().SingleInstance();
			builder.RegisterType<AccountPasswordChangeStateTracker>().As<IAccountPasswordChangeStateTracker>().SingleInstance();
			builder.RegisterType<CredentialSynchronizationProvider>().As<ICredentialSynchronizationProvider>().SingleInstance();
			builder.RegisterType<OrphanedCredentialCacheEntryCleaner>().As<IOrphanedCredentialCacheEntryCleaner>().SingleInstance();
			builder.RegisterType<RemoteCommandQueueProcessor>().As<IRemoteCommandQueueProcessor>().SingleInstance();
			builder.RegisterType<GarsaviaAlertQueueDataAccess>().As<IGarsaviaAlertQueueDataAccess>().SingleInstance();

			builder.RegisterBuildCallback(c => ContainerHolder.Container = new ValdaTec.Concrete.AutofacContainerProxy(c));

			var container = builder.Build();

			// Depends on a few interfaces that are not (and can't be eaisly) build time registered, so callback to create
			// or handle solution is not feasible
			InitializeLogging(container);

			return container;
		}

		private static void InitializeLogging(IContainer container)
		{
			var logger = container.Resolve<ILoggerService>();
			logger.Configure(ia =>
			{
				ia.ConfigureTextDebugLog().ConfigureWindowsEventLog().ConfigureJsonAuditLog().ConfigureAutomationLog().WatchForConfigChanges();
			});
		}
	}
}
