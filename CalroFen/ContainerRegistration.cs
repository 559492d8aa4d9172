using Autofac;
using CalteRex;
using CalroFen.Abstract;
using CalroFen.Concrete;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Concrete;
using ValdaTec.Models;

namespace CalroFen
{
  public static class ContainerRegistration
  {
    public static IContainer RegisterServices()
    {
      ContainerBuilder builder = new ContainerBuilder();

      builder.RegisterModule<SharedCodeContainerModule>();
      builder.RegisterModule<LoggerModule>();
      builder.RegisterModule<CalteRexModule>();

      builder.RegisterType<ClientUtilityDataCachingPolicy>().As<IDataCachingPolicy>().SingleInstance();
      builder.RegisterType<ClientSettingsImporter>().As<IClientSettingsImporter>().InstancePerDependency();
      builder.RegisterType<GarsaviaSdkWrapper>().As<IGarsaviaSdk>().SingleInstance();

      // Need to initialize the container holder property here since the core logic doesn't have access to Autofac
      builder.RegisterBuildCallback(delegate(ILifetimeScope container)
                                    {
                                      ContainerHolder.Container = new AutofacContainerProxy(container);
                                    });

      IContainer container = builder.Build();

      // force the logger module to be active so that incoming logging events are processed even if no code within this assembly logs messages directly
      InitializeLogging(container);

      return container;
    }

    private static void InitializeLogging(IContainer container)
    {
      ILoggerService logger = container.Resolve<ILoggerService>();

      logger.Configure(ia => ia.UseAsyncLogging()
                               .UseMultiProcessLogFiles()
                               .ConfigureTextDebugLog()
                               .ConfigureWindowsEventLog()
                               .ConfigureJsonAuditLog()
                               .WatchForConfigChanges());
    }
  }
}
