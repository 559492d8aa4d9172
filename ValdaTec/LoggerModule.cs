using Autofac;
using ValdaTec.Abstract;
using ValdaTec.Concrete;
using ValdaTec.Concrete.Logging;
using ValdaTec.Concrete.Logging.Serilog;

namespace ValdaTec
{
    /// <summary>
    /// Registers the logging services: the logger itself, its configuration builders, the verbosity manager
    /// watching the logging config file, and the log archiver.
    /// </summary>
    public class LoggerModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<LoggerService>().As<ILoggerService>().SingleInstance();
            builder.RegisterType<LogVerbosityManager>().As<ILogVerbosityManager>().SingleInstance();
            builder.RegisterType<SerilogLoggerConfigurationBuilder>().As<ILoggerConfigurationBuilder, ISerilogConfigurationHelper>().InstancePerDependency();
            builder.RegisterType<NLogConfigurationBuilder>().As<INLogConfigurationBuilder>().InstancePerDependency();
            builder.RegisterType<SerilogLogArchiver>().As<ILogArchiver>().InstancePerDependency();
        }
    }
}
