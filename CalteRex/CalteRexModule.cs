using Autofac;
using CalteRex.Abstract;
using CalteRex.Concrete;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings;

namespace CalteRex
{
    /// <summary>
    /// Registers the client library's services. Register it after the shared code module: on a client the shared
    /// settings are read through the cached <see cref="GlobalSettingsRepository"/>.
    /// </summary>
    public class CalteRexModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<GlobalSettingsRepository>().As<IReadOnlySharedSettingsProvider>().SingleInstance();
            builder.RegisterType<GlobalSettingsRepositoryWrapper>().As<IGlobalSettingsRepository>().SingleInstance();

            builder.RegisterType<GarsaviaClientApiClient>().As<IGarsaviaClientApiClient>().InstancePerDependency();
            builder.RegisterType<GarsaviaCredentialProviderStateService>().As<IGarsaviaCredentialProviderStateService>().SingleInstance();
            builder.RegisterType<ClientDataHelper>().As<IClientDataHelper>().InstancePerDependency();
            builder.RegisterType<UserContextFactory>().As<IUserContextFactory>().InstancePerDependency();
            builder.RegisterType<ClientTelemetryReporter>().As<IClientTelemetryReporter>().InstancePerDependency();
            builder.RegisterType<CredentialProviderInfoCollector>().As<ICredentialProviderInfoCollector>().InstancePerDependency();
        }
    }
}
