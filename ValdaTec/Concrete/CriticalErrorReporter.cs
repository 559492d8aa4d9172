using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.Settings;

namespace ValdaTec.Concrete
{
    /// <summary>
    /// Builds the critical error of a tracked health problem and sends it (or its resolution) as an alert.
    /// </summary>
    public class CriticalErrorReporter : ICriticalErrorReporter
    {
        private readonly ICriticalErrorProvider errorProvider;
        private readonly IGarsaviaAlertSender alertSender;
        private readonly IUniqueIdGenerator idGenerator;
        private readonly IDateTimeProvider dateTimeProvider;
        private readonly ILoggerService loggerService;

        private static readonly string[] DomainWideProblemCodes =
        {
            "C1BA6037-0F27-4F6F-91F5-581E12CA92B7", // invalid configuration
            "6A324FAC-AA53-4DC5-A6AA-B8ADD20091F9", // Crowdstrike NG-SIEM reporting
            "11865C8B-A99A-47A5-98B1-3BC48727E9BF", // mixed product versions
            "B1C3000E-2365-4A5B-98ED-A591E8ED0E30"  // insufficient licenses
        };

        public CriticalErrorReporter(ICriticalErrorProvider errorProvider, IGarsaviaAlertSender alertSender, IUniqueIdGenerator idGenerator,
            IDateTimeProvider dateTimeProvider, ILoggerService loggerService)
        {
            this.errorProvider = errorProvider;
            this.alertSender = alertSender;
            this.idGenerator = idGenerator;
            this.dateTimeProvider = dateTimeProvider;
            this.loggerService = loggerService;
        }

        public CriticalError ReportActiveDirectoryDown(ServiceHealthStatusDataItem item)
        {
            return Send(errorProvider.GetActiveDirectoryDownError(GetMessageDetails(item)), item);
        }

        public CriticalError ReportAdApiDown(string problemCode, ServiceHealthStatusDataItem item)
        {
            return Send(errorProvider.GetAdApiDownError(problemCode, GetConnectionDetails(item)), item);
        }

        public CriticalError ReportGarsaviaApiDown(string problemCode, ServiceHealthStatusDataItem item)
        {
            return Send(errorProvider.GetGarsaviaApiDownError(problemCode, GetConnectionDetails(item)), item);
        }

        public CriticalError ReportInternetDown(string problemCode, ExternalNetworkConnectionState connectionState)
        {
            return Send(errorProvider.GetInternetDownError(problemCode, connectionState), null);
        }

        public CriticalError ReportInvalidConfiguration(ConfigurationValidationError validationError)
        {
            return Send(errorProvider.GetInvalidConfigurationError(true, validationError), null);
        }

        public CriticalError ReportUnexpectedError(ServiceHealthStatusDataItem item)
        {
            var details = GetDetails<ServiceHealthStatusUnexpectedErrorDetails>(item);
            var exceptionInfo = item?.LastErrorData?.ExceptionInfo ?? new ExceptionInfo { Message = item?.LastErrorData?.Message };
            return Send(errorProvider.GetUnexpectedError(details?.TargetSite ?? "unknown location", item?.Signature, exceptionInfo), item);
        }

        public CriticalError ReportFilterDriverErrors(ServiceHealthStatusDataItem item)
        {
            var details = GetDetails<ServiceHealthFilterDriverErrorDetails>(item);
            var errors = details?.Errors?.Select(e => $"{e.Timestamp:u} {e.Text}") ?? new[] { GetMessageDetails(item) };
            return Send(errorProvider.GetFilterDriverError(errors), item);
        }

        public CriticalError ReportCorruptCredentials(ServiceHealthStatusDataItem item)
        {
            var details = GetDetails<ServiceHealthCorruptCredentialErrorDetails>(item);
            return Send(errorProvider.GetCorruptCredentialsError(details?.Accounts ?? new string[0]), item);
        }

        public CriticalError ReportAdObjectSkipped(ServiceHealthStatusDataItem item)
        {
            var details = GetDetails<Dictionary<AdAccessSource, IReadOnlyDictionary<string, IEnumerable<string>>>>(item)
                          ?? new Dictionary<AdAccessSource, IReadOnlyDictionary<string, IEnumerable<string>>>();
            return Send(errorProvider.GetAdObjectSkippedError(item?.Signature, details), item);
        }

        public CriticalError ReportDacQueueStalled(ServiceHealthStatusDataItem item)
        {
            var details = GetDetails<ServiceHealthStatusDacQueueStalledDetails>(item);
            return Send(errorProvider.GetDacQueueStalledError(details?.Record != null ? details.ToString() : GetMessageDetails(item)), item);
        }

        public CriticalError ReportCrowdstrikeApiError(ServiceHealthStatusDataItem item)
        {
            string details = item?.LastErrorData?.ExceptionInfo?.Message ?? GetMessageDetails(item);
            return Send(errorProvider.GetCrowdstrikeApiError(details), item);
        }

        public CriticalError ReportDomainMixedSelmeRioVersions(ServiceHealthStatusDataItem item)
        {
            var details = GetDetails<ServiceHealthDomainMixedSelmeRioVersionsErrorDetails>(item);
            return Send(errorProvider.GetMixedSelmeRioVersionsError(details?.ErrorDetailsWithServerVersion ?? GetMessageDetails(item)), item);
        }

        public CriticalError ReportInsufficientLicenses()
        {
            var error = errorProvider.GetInsufficientLicensesError();
            error.ErrorId = idGenerator.NewId();
            loggerService.Info(LogEventCategory.StatusReporting, LogEventFunctionalArea.HealthAlert, $"Sending insufficient licenses alert {error.ErrorId}: {error.Message}");
            alertSender.SendInsufficientLicensesAlert(error.ErrorId, error.Resolvable, dateTimeProvider.UtcNow, error.Message, error.ProblemCode, true);
            return error;
        }

        public void ReportErrorResolved(ServiceHealthStatusDataItem item)
        {
            var original = item?.AlertTracking?.OriginalError;
            var detectionTimestamp = item?.AlertTracking?.DetectionTimestamp;
            if (original == null || !detectionTimestamp.HasValue)
            {
                // No alert was sent for this problem, so there is nothing to resolve
                return;
            }

            loggerService.Info(LogEventCategory.StatusReporting, LogEventFunctionalArea.HealthAlert, $"Sending critical error resolved alert for {original.ErrorId} ({original.ProblemCode})");
            alertSender.SendCriticalErrorResolvedAlert(detectionTimestamp.Value, original.ErrorId, original.Message, original.ProblemCode ?? item.Signature, IsDomainWideProblem(original.ProblemCode ?? item.Signature));
        }

        public void ReportInsufficientLicensesResolved(ServiceHealthStatusDataItem item)
        {
            var original = item?.AlertTracking?.OriginalError;
            var detectionTimestamp = item?.AlertTracking?.DetectionTimestamp;
            if (original == null || !detectionTimestamp.HasValue)
            {
                return;
            }

            loggerService.Info(LogEventCategory.StatusReporting, LogEventFunctionalArea.HealthAlert, $"Sending insufficient licenses resolved alert for {original.ErrorId}");
            alertSender.SendInsufficientLicensesResolvedAlert(detectionTimestamp.Value, original.ErrorId, original.Message, original.ProblemCode ?? item.Signature, true);
        }

        private CriticalError Send(CriticalError error, ServiceHealthStatusDataItem item)
        {
            error.ErrorId = idGenerator.NewId();
            DateTime detectionTimestamp = item?.FirstErrorTimestamp ?? dateTimeProvider.UtcNow;
            loggerService.Info(LogEventCategory.StatusReporting, LogEventFunctionalArea.HealthAlert, $"Sending critical error alert {error.ErrorId} ({error.ProblemCode}): {error.Message}");
            alertSender.SendCriticalErrorAlert(error.ErrorId, error.Resolvable, detectionTimestamp, error.Message, error.ProblemCode, IsDomainWideProblem(error.ProblemCode));
            return error;
        }

        /// <summary>
        /// Problems of the domain's configuration (not of this server) are alerted by the delegate only.
        /// </summary>
        private static bool IsDomainWideProblem(string problemCode)
        {
            return problemCode != null && DomainWideProblemCodes.Any(code => problemCode.StartsWith(code, StringComparison.OrdinalIgnoreCase));
        }

        private static string GetMessageDetails(ServiceHealthStatusDataItem item)
        {
            var lastError = item?.LastErrorData;
            if (lastError == null) return string.Empty;
            if (lastError.ExceptionInfo != null && !string.IsNullOrWhiteSpace(lastError.ExceptionInfo.Message))
            {
                return $"{lastError.Message} - {lastError.ExceptionInfo.Message}";
            }
            return lastError.Message ?? string.Empty;
        }

        private static string GetConnectionDetails(ServiceHealthStatusDataItem item)
        {
            var details = GetDetails<ServiceHealthStatusInternetDownErrorDetails>(item);
            if (details?.FailedUrls != null && details.FailedUrls.Any())
            {
                return $"{details.ConnectionStatus}: {string.Join(", ", details.FailedUrls)}";
            }
            return details != null ? details.ConnectionStatus.ToString() : GetMessageDetails(item);
        }

        private static T GetDetails<T>(ServiceHealthStatusDataItem item) where T : class
        {
            object details = item?.LastErrorData?.Details;
            switch (details)
            {
                case null:
                    return null;
                case T typed:
                    return typed;
                case JToken token:
                    try
                    {
                        return token.ToObject<T>();
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                default:
                    return null;
            }
        }
    }
}
