/*
 * Specializes the base SDK wrapper so the client's proxy comes from this machine's local proxy
 * settings, unless the shared settings ask for the proxy to be bypassed.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.DataStorage.Settings;

namespace ValdaTec.Concrete
{
    public class GarsaviaSdkWrapper : EnzoicSdkWrapperBase
    {
        private readonly IMachinePersistentSettings machineSettings;

        public GarsaviaSdkWrapper(ILoggerService logger, IReadonlyCompositeSettingsProvider settingsProvider, ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider, IWebProxyFactory proxyFactory,IMachinePersistentSettings machineSettings)
            : base(logger, settingsProvider, testingModeAdjustedValueProvider, proxyFactory)
        {
            this.machineSettings = machineSettings;
        }

        /// <summary>
        /// When BypassProxy is set, no proxy is applied here. Otherwise the machine's local proxy
        /// settings are converted and passed to the other Proxify overload together with the SDK
        /// client.
        /// </summary>
        protected override void Proxify(SelmeRioCompositeSettings settings, EnzoicClient.Enzoic sdk)
        {
            if (!settings.SharedSettings.GarsaviaApiAccess.BypassProxy)
                Proxify(machineSettings.LocalSettings.ProxySettings.ToProxySettings(), sdk);
        }
    }
}
