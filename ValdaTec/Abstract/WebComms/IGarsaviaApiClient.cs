using System;
using System.Net.Http;
using System.Threading;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.RemoteCommands;

namespace ValdaTec.Abstract.WebComms
{
    public partial interface IGarsaviaApiClient : ICheckPlainTextPasswordOrHashApiClient
    {
        SelmeRioVersion GetCurrentVersion();

        CheckPasswordResult CheckPassword(string password, IRestClientSettings restSettings);

        CheckPasswordResult CheckNtlmHash(byte[] ntlmHash, IRestClientSettings restSettings);


        //
        // Calls that require a working RESTful transport

        /// <summary>
        /// Attempts to contact the API to validate API access. Set proxy to null if not using a proxy.
        /// </summary>
        bool HealthCheck(int timeoutMs, ProxySettings proxySettings);

        HttpResponse<object> HealthCheckEx(string host, bool bypassProxy);

        /// <summary>
        /// Similar to <see cref="HealthCheck"/>, but understands that domain controllers reach the API on a different path.
        /// </summary>
        bool HealthCheckAd(int timeoutMs, ProxySettings proxySettings);

        /// <exception cref="System.Exception">Can throw <see cref="AccountStatusApiException"/> in addition to generic <see cref="System.Exception"/>.</exception>
        bool SendTelemetry(DomainControllerTelemetryData domainControllerTelemetryData);

        /// <param name="apiKey">Uses value from configuration if null.</param>
        /// <param name="throwOnBadKey">When true, throws AccountStatusApiException if account is inactive or key is not valid.</param>
        /// <exception cref="System.Exception">Can throw <see cref="AccountStatusApiException"/> in addition to generic <see cref="System.Exception"/>.</exception>
        AccountStatusResponse GetAccountStatus(string domainName,
            string apiKey, bool throwOnBadKey = true);


        /// <exception cref="System.Exception">Can throw <see cref="AccountStatusApiException"/> in addition to generic <see cref="System.Exception"/>.</exception>
        GetUserCountUsageData GetUserCountUsageData(string domain, int month, int year);

        /// <exception cref="System.Exception">Can throw <see cref="AccountStatusApiException"/> in addition to generic <see cref="System.Exception"/>.</exception>
        GetPasswordChecksUsageData GetPasswordChangeUsageData(string domain, int month, int year);

        /// <exception cref="System.Exception">Can throw <see cref="AccountStatusApiException"/> in addition to generic <see cref="System.Exception"/>.</exception>
        GetPasswordChecksUsageData GetCmpUsageData(string domain, int month, int year);


        void SetPasswordMonitoringAlertEmailSettings(string domain, string policyId, GarsaviaApiAlertEmailSettings settings);

        void SetCredentialMonitoringAlertEmailSettings(string domain, string policyId, GarsaviaApiAlertEmailSettings settings);


        GarsaviaApiAlertEmailSettings GetPasswordMonitoringAlertEmailSettings(string domain, string policyId);

        GarsaviaApiAlertEmailSettings GetCredentialMonitoringAlertEmailSettings(string domain, string policyId);

        /// <param name="apiKey">Uses value from configuration if not supplied.</param>
        GarsaviaAlertEmailTemplateData GetPasswordMonitoringAlertEmailTemplateData(string username, RemediationActionType action,
            int hoursDelay, string apiKey = null);

        /// <param name="apiKey">Uses value from configuration if not supplied.</param>
        GarsaviaAlertEmailTemplateData GetCredentialMonitoringAlertEmailTemplateData(string username, RemediationActionType action,
            int hoursDelay, string apiKey = null);
        


        GarsaviaApiEmailServerSettingsData GetEmailServerSettings(string domain);

        void SetEmailServerSettings(string domain, GarsaviaApiEmailServerSettingsData settings);

        /// <param name="apiKey">Uses value from configuration if not supplied.</param>
        GarsaviaApiAlertEmailSmtpServerDataValidationResult VerifyEmailServerSettings(string domain, GarsaviaApiEmailServerSettingsData settings, string apiKey = null);


        RemoteCommand[] GetPendingRemoteCommands(string machineId);

        void CreateRemoteCommand(RemoteCommandRequestPayload payload);

        void UpdateRemoteCommand(string commandId, RemoteCommandState newStatus, string commandResults);


        /// <param name="zipArchiveFilename">File to upload, which will not be altered (assumed to have been created for this purpose).</param>
        void UploadLogFilesArchive(string commandId, string zipArchiveFilename, CancellationToken cancelToken);
    }
}
