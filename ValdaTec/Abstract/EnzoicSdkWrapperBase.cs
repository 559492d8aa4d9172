using System;
using System.Threading.Tasks;

using EnzoicClient;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.Ldap;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Abstract
{
    /// <summary>
    /// Serves as the primary format for an Enzoic SDK wrapper instance that has all risk profile exposed methods available
    /// </summary>
    public abstract class EnzoicSdkWrapperBase : IGarsaviaSdk
    {
        private readonly ILoggerService logger;
        private readonly IReadonlyCompositeSettingsProvider settingsProvider;
        private readonly ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider;
        private readonly IWebProxyFactory proxyFactory;

        /// <summary>
        /// Stores the dependencies required to build and proxify the SDK instance
        /// </summary>
        protected EnzoicSdkWrapperBase(
            ILoggerService logger,
            IReadonlyCompositeSettingsProvider settingsProvider,
            ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider,
            IWebProxyFactory proxyFactory)
        {
            this.logger = logger;
            this.settingsProvider = settingsProvider;
            this.testingModeAdjustedValueProvider = testingModeAdjustedValueProvider;
            this.proxyFactory = proxyFactory;
        }

        private Enzoic EnzoicSdk
        {
            get
            {
                try
                {
                    SelmeRioCompositeSettings settings = this.settingsProvider.Load();

                    string apiKey = settings.SharedSettings.ApiKey;
                    string endpointUrl = this.testingModeAdjustedValueProvider.GetEndpointUrlForGarsaviaApi(settings.SharedSettings) + "/v1";

                    Enzoic enzoicSdk = new Enzoic(apiKey)
                    {
                        BaseURL = endpointUrl
                    };

                    this.Proxify(settings, enzoicSdk);

                    return enzoicSdk;
                }
                catch (Exception ex)
                {
                    this.logger.Critical(LogEventCategory.API, LogEventFunctionalArea.CredentialCheck, ex,
                        $"Failed to create Enzoic SDK instance: {ex.Message}");
                }

                return null;
            }
        }


        /// <summary>
        /// Asynchronously checks username / password pair against Enzoic API.
        /// </summary>
        /// <param name="username">
        /// Username to validate.
        /// </param>
        /// <param name="password">
        /// Password to validate.
        /// </param>
        /// <param name="lastCheck">
        /// Optional last check, for events which may have moved, but not been checked against Enzoic API since a given date and time.
        /// </param>
        /// <returns>
        /// A <see cref="Task" /> that accepts a boolean indicating whether the account is exposed (True) or non-exposed.
        /// </returns>
        public Task<bool> CheckCredentials(string username, string password, DateTime? lastCheck = null)
        {
            return Task.Run(() =>
            {
                try
                {
                    // Username needs to be lower-cased, because Enzoic only takes lower-case input.
                    return this.EnzoicSdk?.CheckCredentials(username?.ToLower(), password, lastCheck) ?? false;
                }
                catch (Exception ex)
                {
                    this.logger.Error(LogEventCategory.API, LogEventFunctionalArea.CredentialCheck, ex,
                        $"Failed to check credentials for {username} with Enzoic SDK instance: {ex.Message}");
                }

                return false;
            });
        }


        /// <summary>
        /// Proxifies all actual web-calls made through Enzoic SDK represented by this instance.
        /// </summary>
        /// <param name="settings">
        /// Composite settings instance to read in the proxy settings from.
        /// </param>
        /// <param name="enzoicSdk">
        /// The actual Enzoic SDK instance that will make the web-calls.
        /// </param>
        protected abstract void Proxify(SelmeRioCompositeSettings settings, Enzoic enzoicSdk);

        /// <summary>
        /// Proxifies all actual web-calls made through Enzoic SDK represented by this instance.
        /// </summary>
        /// <param name="settings">
        /// Proxy settings to read in and load into the Enzoic SDK.
        /// </param>
        /// <param name="enzoicSdk">
        /// The actual Enzoic SDK instance that will make the web-calls.
        /// </param>
        /// <remarks>
        /// This method leverages the <see cref="IWebProxyFactory"/> to build out an instantiated <see cref="System.Net.WebProxy"/>
        /// dependency for the Enzoic SDK.
        /// </remarks>
        protected void Proxify(ProxySettings settings, Enzoic enzoicSdk)
        {
            if (!string.IsNullOrWhiteSpace(settings.ServerHost))
            {
                string endpoint = $"{settings.ServerHost}:{settings.ServerPort}";

                var webProxy = string.IsNullOrWhiteSpace(settings.ServerUsername) ?
                    this.proxyFactory.Create(endpoint) :
                    this.proxyFactory.Create(endpoint, settings.ServerUsername, settings.ServerPassword);

                enzoicSdk.Proxy = webProxy;
            }
            else
            {
                enzoicSdk.Proxy = null;
            }          
        }
    }
}
