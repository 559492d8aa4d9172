using System;
using System.Runtime.InteropServices;
using Autofac;
using CalteRex;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Concrete;

namespace ZenveLin
{
    /// <summary>
    /// The one container of the process LogonUI (or CredUI) loads the provider into. It is built by the first COM
    /// entry class created and shared by the provider and the filter.
    /// </summary>
    [ComVisible(false)]
    public static class ZenveLinContainer
    {
        private static readonly Lazy<IContainer> container = new Lazy<IContainer>(Build);

        public static IContainer Instance => container.Value;

        /// <summary>
        /// Registrations of the host's own parts, made after the modules' (the last one wins). LogonUI leaves it
        /// unset; a program that does LogonUI's part where Windows is missing sets it before it creates an entry class.
        /// </summary>
        public static Action<ContainerBuilder> HostRegistrations { get; set; }

        private static IContainer Build()
        {
            // the provider is part of the client product: it shares the client utility's folders (settings cache)
            Constants.CurrentAppTitle = Constants.ClientProductTitle;
            Constants.CurrentAppName = "ZenveLin";
            Constants.LocalStorage.CurrentRegistryRoot = @"SOFTWARE\Garsavia\Garsavia for Active Directory Client\";
            Constants.LocalStorage.CurrentAppDataFolder = Constants.LocalStorage.CommonDataFolder;

            var builder = new ContainerBuilder();

            builder.RegisterModule<SharedCodeContainerModule>();
            builder.RegisterModule<LoggerModule>();
            builder.RegisterModule<CalteRexModule>();
            builder.RegisterModule<ZenveLinContainerModule>();
            HostRegistrations?.Invoke(builder);

            // the shared code reaches some services (e.g. the joined domain's name) through the container holder
            builder.RegisterBuildCallback(c => ContainerHolder.Container = new AutofacContainerProxy(c));

            IContainer built = builder.Build();

            // several processes (LogonUI, CredUI, consent) load the provider, so each writes its own log file
            built.Resolve<ILoggerService>().Configure(ia => ia.UseMultiProcessLogFiles()
                                                              .ConfigureTextDebugLog());

            return built;
        }
    }
}
