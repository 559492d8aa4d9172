/*
 * Declares lookups of product and API URLs, health-check interval and error thresholds, and a
 * stale-account cutoff date. The API endpoint call optionally takes shared settings and a flag to
 * skip an alternate endpoint, which default to null and false.
 */
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using System;

namespace ValdaTec.Abstract
{
    public interface ITestingModeAdjustedValueProvider
    {
        string GetProductUpdateCheckUrl();
        string GetProductDownloadUrl();

        string GetEndpointUrlForGarsaviaApi(SelmeRioSharedSettings sharedSettings = null, bool ignoreAlternateEndpoint = false);
        string GetEndpointUrlForAdApi();

        string GetFullUrlForWebConsole();

        TimeSpan GetHealthCheckInterval();
        int GetHealthCheckErrorThresholdMinErrors();
        TimeSpan GetHealthCheckErrorThresholdMinPeriod();

        DateTime GetStaleAccountThresholdDate();
    }
}
