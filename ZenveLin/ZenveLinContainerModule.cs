using System.Runtime.InteropServices;
using Autofac;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.ActiveDirectory;
using ValdaTec.Concrete;
using ValdaTec.Concrete.DataStorage;
using ValdaTec.Concrete.DataStorage.ActiveDirectory;
using ZenveLin.Abstract;
using ZenveLin.Concrete;

namespace ZenveLin
{
    /// <summary>
    /// Registers the credential provider, its credentials, the filter and the services they use that the shared
    /// code and client library modules do not register.
    /// </summary>
    [ComVisible(false)]
    public class ZenveLinContainerModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<SystemPasswordCredentialProviderFactory>().As<ISystemPasswordCredentialProviderFactory>().SingleInstance();
            builder.RegisterType<GarsaviaCredentialProvider>().As<IGarsaviaCredentialProvider>().InstancePerDependency().ExternallyOwned();
            builder.RegisterType<GarsaviaCredentialProviderCredential>().As<IGarsaviaCredentialProviderCredential>().InstancePerDependency().ExternallyOwned();
            builder.RegisterType<GarsaviaCredentialProviderCredentialFactory>().As<IGarsaviaCredentialProviderCredentialFactory>().SingleInstance();
            builder.RegisterType<GarsaviaCredentialProviderFilter>().As<IGarsaviaCredentialProviderFilter>().InstancePerDependency();
            builder.RegisterType<StatusReporter>().As<IStatusReporter>().InstancePerDependency();
            builder.RegisterType<ClientSettingsProvider>().As<IClientSettingsProvider>().InstancePerDependency();
            builder.RegisterType<MarshalUtils>().As<IMarshalUtils>().SingleInstance();

            builder.RegisterType<DataCachingPolicy>().As<IDataCachingPolicy>().SingleInstance();
            builder.RegisterType<ActiveDirectoryContainerInformationProvider>().As<IActiveDirectoryContainerInformationProvider>().SingleInstance();
            builder.RegisterType<DomainIdentifier>().As<IDomainIdentifier>().SingleInstance();
        }
    }
}
