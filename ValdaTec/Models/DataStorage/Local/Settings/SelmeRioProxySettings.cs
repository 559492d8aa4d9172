/*
 * Stores editable proxy connection details, defaulting to empty strings and port 8080, and
 * converts them to the read-only ProxySettings type.
 */
using ValdaTec.InternalLibraries.Diffing;

namespace ValdaTec.Models.DataStorage.Local.Settings
{
	public class SelmeRioProxySettings
	{
		public string ServerHost { get; set; }



		public int ServerPort { get; set; }



		public string Username { get; set; }



		[RedactValue]
		public string Password { get; set; }



		public SelmeRioProxySettings()
		{
			ServerHost = string.Empty;
			ServerPort = 8080;
			Username   = string.Empty;
			Password   = string.Empty;
		}



		/// <summary>
		/// Copies the four current values, so later edits to this object do not reach the returned
		/// instance.
		/// </summary>
		public DataStorage.Settings.ProxySettings ToProxySettings() => new DataStorage.Settings.ProxySettings(ServerHost, ServerPort, Username, Password);
	}
}
