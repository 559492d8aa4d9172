/*
 * Immutable proxy connection details. The constructor copies its four arguments into get-only
 * properties as given, without validation.
 */
namespace ValdaTec.Models.DataStorage.Settings
{
	public class ProxySettings
	{
		public ProxySettings(string serverHost, int serverPort, string serverUsername, string serverPassword)
		{
			ServerHost     = serverHost;
			ServerPort     = serverPort;
			ServerUsername = serverUsername;
			ServerPassword = serverPassword;
		}



		public string ServerHost { get; }
		public int ServerPort { get; }
		public string ServerUsername { get; }
		public string ServerPassword { get; }
	}
}
