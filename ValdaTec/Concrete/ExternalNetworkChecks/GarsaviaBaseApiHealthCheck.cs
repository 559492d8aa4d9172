using System;
using ValdaTec.Abstract;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.Settings;

namespace ValdaTec.Concrete.ExternalNetworkChecks
{
  /// <summary>
  /// Rate-limits health probes that are triggered by failed API calls. Check decides whether to
  /// probe. ReportStatus publishes the result and records it as lastConnectionState, which gates
  /// later Check calls.
  /// </summary>
  public abstract class GarsaviaBaseApiHealthCheck : IExternalNetworkCheck
  {
    private readonly object syncObj = new object();
    private readonly int failedApiCallThresholdBeforeCheck;
    private readonly ILoggerService loggerService;

    private int callCount = 0;
    private ExternalNetworkConnectionState lastConnectionState = ExternalNetworkConnectionState.NotChecked;
    
    protected GarsaviaBaseApiHealthCheck(ILoggerService loggerService, ExternalNetworkTypes checkType, string friendlyName, int failedApiCallThresholdBeforeCheck = 5)
    {
      this.loggerService = loggerService;
      this.failedApiCallThresholdBeforeCheck = failedApiCallThresholdBeforeCheck;
      
      CheckType = checkType;
      FriendlyName = friendlyName;
    }
    
    public ExternalNetworkTypes CheckType { get; }
    public string FriendlyName { get; }

    /// <summary>
    /// An empty or whitespace failedApiUrl.Url means a plain health check, which always probes. A
    /// failed URL is counted first. With a threshold of 5, calls 1 to 5 return NotChecked and call
    /// 6 probes. The counter is shared by all endpoints.
    /// </summary>
    public ExternalNetworkConnectionResult Check(int timeoutMs, ProxySettings proxySettings, ApiUrl failedApiUrl)
    {
      lock (syncObj)
      {
        // if the information on the failing api indicates we are checking a specific API endpoint that is down (initially triggered by an API call failure), 
        // count the number of times before actually running an external network check.  For network connection failures, 
        // - DNSResolutionFailed (may be tranient condition, but very unlikely)
        // - TcpConnectionUnreachable (almost exclusively network / transient)
        // - ConnectionFailureAndHealthCheckSuccess (exclusively transient)
        // we only want to check the health (which is probably OK), so we don't go into a major "outage" mode.  On the last connection state being a 'failure', 
        // we only will check every x attempts.  On a success, we want to do the count on the next time we fail to ensure a stalled or 'bad thread'
        // condition that may present as a failed external network check when actually the endpoint is healthy!
        if (!string.IsNullOrWhiteSpace(failedApiUrl.Url))
        {
          if (callCount < failedApiCallThresholdBeforeCheck)
          {
            callCount++;
            loggerService.Debug(LogEventCategory.API, LogEventFunctionalArea.General, $"[ {GetType().Name}.{nameof(Check)}] Not performing {FriendlyName} health check for failed API endpoint {failedApiUrl.Endpoint} since the call count is {callCount}.");
          
            return new ExternalNetworkConnectionResult { CheckStatus = ExternalNetworkConnectionState.NotChecked };
          }

          // The counter restarts here, so the next failed URL again waits a full threshold of
          // calls, even if the probe is then skipped below.
          callCount = 0;

          // if last call was known to be service network issues, don't perform the network check
          if (lastConnectionState != ExternalNetworkConnectionState.NotChecked &&
              lastConnectionState != ExternalNetworkConnectionState.Ok && 
              lastConnectionState != ExternalNetworkConnectionState.EndpointOnlyUnreachable)
          {
            loggerService.Debug(LogEventCategory.API, LogEventFunctionalArea.General, $"[ {GetType().Name}.{nameof(Check)}] Not performing {FriendlyName} health check for failed API endpoint {failedApiUrl.Endpoint} since the last check resulted in {lastConnectionState}.");
          
            return new ExternalNetworkConnectionResult { CheckStatus = ExternalNetworkConnectionState.SkippedCurrentlyInFailedState };
          }
        }
      }
      
      // start off at the lowest common level of taking results further
      var retVal = new ExternalNetworkConnectionResult { CheckStatus = ExternalNetworkConnectionState.Unreachable };
      
      try
      {
        bool apiConnected = RunCheck(timeoutMs, proxySettings);
        if (apiConnected)
        {
          // A passing probe with a failed URL means the network is up and only that endpoint
          // failed.
          retVal.CheckStatus = string.IsNullOrWhiteSpace(failedApiUrl.Url) ? ExternalNetworkConnectionState.Ok : ExternalNetworkConnectionState.EndpointOnlyUnreachable;
        }
      }
      catch (Exception exc)
      {
        loggerService.Error(LogEventCategory.API, LogEventFunctionalArea.General, exc, $"Unable to perform {FriendlyName} status check.");
        // Check never writes lastConnectionState. Only ReportStatus does, so a result that is
        // never reported leaves later gating unchanged.
        retVal.CheckStatus = ExternalNetworkConnectionState.UnknownProblem;
      }

      return retVal;
    }

    protected abstract bool RunCheck(int timeoutMs, ProxySettings proxySettings);

    /// <summary>
    /// Pass the result of Check together with the same failedApiUrl. A null endpoint in
    /// ReportApiUp/ReportApiDown stands for the API as a whole.
    /// </summary>
    public void ReportStatus(ExternalNetworkConnectionState checkResult, ApiUrl failedApiUrl)
    {
      string checkDescription = string.IsNullOrWhiteSpace(failedApiUrl.Url) ? "HealthCheck" : failedApiUrl.Endpoint;
      
      loggerService.Info(LogEventCategory.API, LogEventFunctionalArea.General, $"{FriendlyName} for {checkDescription} status is: {checkResult}");

      // if we didn't actually check, don't report anything
      if (checkResult == ExternalNetworkConnectionState.NotChecked) return;

      try
      {
        if (checkResult == ExternalNetworkConnectionState.Ok)
        {
          lock (syncObj)
          {
            // Clearing the counter on success means the next failure starts a full count again.
            callCount = 0;
          }
          
          ReportApiUp(apiEndpoint: null);

          if (!string.IsNullOrWhiteSpace(failedApiUrl.Url))
          {
            ReportApiUp(failedApiUrl.Endpoint);
          }
        }
        else
        {
          // endpoint only unreachable is indicative of a network connection between the agent and the API
          // is up, but the specific endpoint failed (401 for bad license, 429 because too many requests, etc)
          // so only blame what was checked if we didn't crash
          if (checkResult == ExternalNetworkConnectionState.EndpointOnlyUnreachable)
          {
            ReportApiUp(apiEndpoint: null);
          }

          // if we skipped checking due to the failure state, we want to report as the previous failure so it's not forgotten
          var stateToReport = checkResult == ExternalNetworkConnectionState.SkippedCurrentlyInFailedState ? lastConnectionState : checkResult;
        
          // Down reports always name the failed endpoint, which is null or empty for a plain
          // health check.
          ReportApiDown(stateToReport, failedApiUrl.Endpoint);
        }
      }
      finally
      {
        // in all cases we leave here (aside from a call count skip which reports the state of last time for any api endpoint),
        // we save the current connection result as the last result for filtering the check next failure 
        lock (syncObj)
        {
          // A skip must not overwrite the real failure. Otherwise the next Check would stop
          // skipping, and later skips would report a skip instead of the failure.
          if (checkResult != ExternalNetworkConnectionState.SkippedCurrentlyInFailedState)
          {
            lastConnectionState = checkResult;
          }
        }
      }
    }

    protected abstract void ReportApiUp(string apiEndpoint);
    protected abstract void ReportApiDown(ExternalNetworkConnectionState checkResult, string apiEndpoint);
  }
}
