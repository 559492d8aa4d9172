/*
 * Builds the Autofac container used by the console tool: it registers shared modules and the
 * tool's command services, publishes a proxy of the container to ContainerHolder during Build,
 * then configures logging before returning it. Callers must dispose the returned container.
 */
using Autofac;
using SolraLio.Abstract;
using SolraLio.Concrete;
using SolraLio.Concrete.Testers;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Concrete.DataStorage;
using ValdaTec.Models;

namespace SolraLio
{
	public static class ContainerRegistration
	{
		public static IContainer RegisterServices()
		{
			var builder = new ContainerBuilder();

			builder.RegisterModule<SharedCodeContainerModule>();
			builder.RegisterModule<LoggerModule>();
			// One caching policy object is shared by everything resolved from this container,
			// while every service registered below gets a new instance on each Resolve.
			builder.RegisterType<DataCachingPolicy>().As<IDataCachingPolicy>().SingleInstance();
			builder.RegisterType<OrgMapBuilder>().As<IOrgMapBuilder>().InstancePerDependency();
			builder.RegisterType<UserEnumerationTester>().As<IUserEnumerationTester>().InstancePerDependency();
			builder.RegisterType<UserPolicyIdentifierTester>().As<IUserPolicyIdentifierTester>().InstancePerDependency();
			builder.RegisterType<OrgBuilder>().As<IOrgBuilder>().InstancePerDependency();
			builder.RegisterType<PolicyImporter>().As<IPolicyImporter>().InstancePerDependency();
			builder.RegisterType<PolicyExporter>().As<IPolicyExporter>().InstancePerDependency();
			builder.RegisterType<ConfigExporter>().As<IConfigExporter>().InstancePerDependency();
			builder.RegisterType<ConfigImporter>().As<IConfigImporter>().InstancePerDependency();
			// The callback runs inside Build, so ContainerHolder.Container is set before
			// InitializeLogging resolves anything.
			builder.RegisterBuildCallback(c => ContainerHolder.Container = new ValdaTec.Concrete.AutofacContainerProxy(c));

			var container = builder.Build();

			InitializeLogging(container);

			return container;
		}

		/// <summary>
		/// Resolves the logger and enables its text debug, Windows event, JSON audit and automation
		/// outputs, plus watching for config changes, through the fluent chain passed to Configure.
		/// </summary>
		private static void InitializeLogging(IContainer container)
		{

			var logging = container.Resolve<ILoggerService>();

			logging.Configure(ia => ia
				.ConfigureTextDebugLog()
				.ConfigureWindowsEventLog()
				.ConfigureJsonAuditLog()
				.ConfigureAutomationLog()
				.WatchForConfigChanges());
		}
	}
}
