/*
 * Plugs the Garsavia AD API into the shared health-check flow in the base class. The base class
 * decides whether a probe runs and what state results. It calls RunCheck for the actual probe, and
 * ReportApiUp/ReportApiDown to publish outcomes through the status reporter.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.Settings;

namespace ValdaTec.Concrete.ExternalNetworkChecks
{
  public class GarsaviaAdApiHealthCheck : GarsaviaBaseApiHealthCheck
  {
    private readonly IGarsaviaApiClient apiClient;
    private readonly IServiceHealthStatusReporter healthStatusReporter;

    public GarsaviaAdApiHealthCheck(ILoggerService loggerService, IGarsaviaApiClient apiClient, IServiceHealthStatusReporter healthStatusReporter) 
      : base(loggerService, ExternalNetworkTypes.GarsaviaAdApi, "Garsavia AD API", failedApiCallThresholdBeforeCheck: 10)
    {
      this.apiClient = apiClient;
      this.healthStatusReporter = healthStatusReporter;
    }

    protected override bool RunCheck(int timeoutMs, ProxySettings proxySettings)
    {
      // The base class maps true to Ok, or to EndpointOnlyUnreachable when a failed URL was
      // supplied, and false to Unreachable. An exception here becomes UnknownProblem.
      return apiClient.HealthCheckAd(timeoutMs, proxySettings);
    }

    protected override void ReportApiUp(string apiEndpoint)
    {
      // A null endpoint means the API as a whole. The base class sends null first on Ok or
      // EndpointOnlyUnreachable.
      healthStatusReporter.ReportGarsaviaAdApiUp(apiEndpoint);
    }

    protected override void ReportApiDown(ExternalNetworkConnectionState checkResult, string apiEndpoint)
    {
      healthStatusReporter.ReportGarsaviaAdApiDown(apiEndpoint, checkResult);
    }
  }
}
