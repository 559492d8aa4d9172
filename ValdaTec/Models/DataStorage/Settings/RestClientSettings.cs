
/*
 * Adapts a SelmeRioCompositeSettings to IRestClientSettings. Each property reads its value live
 * from the wrapped object, taking the API key and network timeout from the shared settings and the
 * proxy details from the local settings.
 */
namespace ValdaTec.Models.DataStorage.Settings
{
	public class RestClientSettings : IRestClientSettings
	{
		public RestClientSettings(SelmeRioCompositeSettings settings) { this.settings = settings; }
		private readonly SelmeRioCompositeSettings settings;

		public string ApiKey
		{
			get => settings.SharedSettings.ApiKey;
		}


		public int TimeoutMs
		{
			get => settings.SharedSettings.General.NetworkTimeout;
		}


		public string ProxyServerHost
		{
			get => settings.LocalSettings.ProxySettings.ServerHost;
		}

		public int ProxyServerPort
		{
			get => settings.LocalSettings.ProxySettings.ServerPort;
		}

		public string ProxyServerUsername
		{
			get => settings.LocalSettings.ProxySettings.Username;
		}

		public string ProxyServerPassword
		{
			get => settings.LocalSettings.ProxySettings.Password;
		}



		/// <summary>
		/// Builds a snapshot from the current proxy values, so later changes to the settings do not
		/// reach the returned object.
		/// </summary>
		public ProxySettings ToProxySettings()
		{
			return new ProxySettings(ProxyServerHost, ProxyServerPort, ProxyServerUsername, ProxyServerPassword);
		}
	}
}
