/*
 * Holds a client's proxy settings; the constructor fills in a default proxy object so it starts
 * out non-null.
 */
namespace ValdaTec.Models.DataStorage.Local.Settings
{
	public class SelmeRioClientLocalSettings
	{
		public SelmeRioClientLocalSettings()
		{
			ProxySettings = new SelmeRioProxySettings();
		}



		public SelmeRioProxySettings ProxySettings { get; set; }
	}
}
