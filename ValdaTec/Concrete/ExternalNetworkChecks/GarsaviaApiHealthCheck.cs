/*
 * Plugs the Garsavia Passwords API into the shared health-check flow in the base class. The base
 * class counts skips, filters on the last state and maps outcomes. This class supplies only the
 * probe and the two reporter calls.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.Settings;

namespace ValdaTec.Concrete.ExternalNetworkChecks
{
  public class GarsaviaApiHealthCheck : GarsaviaBaseApiHealthCheck
  {
    private readonly IGarsaviaApiClient apiClient;
    private readonly IServiceHealthStatusReporter healthStatusReporter;

    public GarsaviaApiHealthCheck(ILoggerService loggerService, IGarsaviaApiClient apiClient, IServiceHealthStatusReporter healthStatusReporter) 
      : base(loggerService, ExternalNetworkTypes.GarsaviaApi, "Garsavia Passwords API")
    {
      this.apiClient = apiClient;
      this.healthStatusReporter = healthStatusReporter;
    }

    protected override bool RunCheck(int timeoutMs, ProxySettings proxySettings)
    {
      // Returning true yields Ok, or EndpointOnlyUnreachable when a failed URL was supplied.
      // Returning false leaves Unreachable, and a thrown exception becomes UnknownProblem.
      return apiClient.HealthCheck(timeoutMs, proxySettings);
    }

    protected override void ReportApiUp(string apiEndpoint)
    {
      // A null endpoint reports the whole API as up. The base class makes that call before any
      // endpoint-specific one.
      healthStatusReporter.ReportGarsaviaApiUp(apiEndpoint);
    }

    protected override void ReportApiDown(ExternalNetworkConnectionState checkResult, string apiEndpoint)
    {
      healthStatusReporter.ReportGarsaviaApiDown(apiEndpoint, checkResult);
    }
  }
}
