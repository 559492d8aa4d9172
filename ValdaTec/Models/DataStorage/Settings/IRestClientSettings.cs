namespace ValdaTec.Models.DataStorage.Settings
{
    /// <summary>
    /// What a web API call needs from the settings: the API key, the network timeout and the proxy.
    /// </summary>
    public interface IRestClientSettings
    {
        string ApiKey { get; }
        int TimeoutMs { get; }
        string ProxyServerHost { get; }
        int ProxyServerPort { get; }
        string ProxyServerUsername { get; }
        string ProxyServerPassword { get; }

        ProxySettings ToProxySettings();
    }
}
