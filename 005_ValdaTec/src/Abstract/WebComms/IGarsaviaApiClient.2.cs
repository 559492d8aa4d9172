using System;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.RemoteCommands;

namespace ValdaTec.Abstract.WebComms
{
	public interface IGarsaviaApiClient : ICheckPlainTextPasswordOrHashApiClient
	{
		bool HealthCheck(int timeoutMs, ProxySettings proxySettings);
		HttpResponse<object> HealthCheckEx(string host, bool bypassProxy);

		bool HealthCheckAd(int timeoutMs, ProxySettings proxySettings);

		bool SendTelemetry(DomainControllerTelemetryData domainControllerTelemetryData);
		AccountStatusResponse GetAccountStatus(string domainName, string apiKey, bool throwOnBadKey = true);

		SelmeRioVersion GetCurrentVersion();

		GetPasswordChecksUsageData GetPasswordChangeUsageData(string domain, int month, int year);
		GetPasswordChecksUsageData GetCmpUsageData(string domain, int month, int year);

		GarsaviaApiAlertEmailSettings GetPasswordMonitoringAlertEmailSettings(string domain, string policyId);

		void SetPasswordMonitoringAlertEmailSettings(string domain, string policyId, GarsaviaApiAlertEmailSettings settings);

		GarsaviaAlertEmailTemplateData GetPasswordMonitoringAlertEmailTemplateData(string username, RemediationActionType action, int hoursDelay, string apiKey = null);

		GarsaviaApiAlertEmailSettings GetCredentialMonitoringAlertEmailSettings(string domain, string policyId);

		void SetCredentialMonitoringAlertEmailSettings(string domain, string policyId, GarsaviaApiAlertEmailSettings settings);

		GarsaviaAlertEmailTemplateData GetCredentialMonitoringAlertEmailTemplateData(string username, RemediationActionType action, int hoursDelay, string apiKey = null);

		GarsaviaApiEmailServerSettingsData GetEmailServerSettings(string domain);

		void SetEmailServerSettings(string domain, GarsaviaApiEmailServerSettingsData settings);

		GarsaviaApiAlertEmailSmtpServerDataValidationResult VerifyEmailServerSettings(string domain, GarsaviaApiEmailServerSettingsData settings, string apiKey = null);

		// ReSharper disable once UnusedMember.Global
		void CreateRemoteCommand(RemoteCommandRequestPayload payload);

		RemoteCommand[] GetPendingRemoteCommands(string machineId);

		void UpdateRemoteCommand(string commandId, RemoteCommandState newStatus, string commandResults);

		/// <exception cref="OperationCanceledException">Upload aborted due to cancellation</exception>
		void UploadLogFilesArchive(string commandId, string zipArchiveFilename, System.Threading.CancellationToken cancelToken);
	}
}
