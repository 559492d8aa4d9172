/*
 * Declares one kind of external network check, identified by CheckType and FriendlyName. It runs
 * with a millisecond timeout, proxy settings and a failed ApiUrl, and reports a connection state
 * for that URL.
 */
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.Settings;

namespace ValdaTec.Abstract
{
    public interface IExternalNetworkCheck
    {
        ExternalNetworkTypes CheckType { get; }
        string FriendlyName { get; }

        ExternalNetworkConnectionResult Check(int timeoutMs, ProxySettings proxySettings, ApiUrl failedApiUrl);
        void ReportStatus(ExternalNetworkConnectionState checkResult, ApiUrl failedApiUrl);
    }
}
