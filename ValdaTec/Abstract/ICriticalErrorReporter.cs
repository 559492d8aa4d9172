using ValdaTec.Models;
using ValdaTec.Models.DataStorage.Settings;

namespace ValdaTec.Abstract
{
    /// <summary>
    /// Turns tracked health problems into critical errors and sends the matching alerts (and their resolutions).
    /// Each Report method returns the critical error that was alerted.
    /// </summary>
    public interface ICriticalErrorReporter
    {
        CriticalError ReportActiveDirectoryDown(ServiceHealthStatusDataItem item);
        CriticalError ReportAdApiDown(string problemCode, ServiceHealthStatusDataItem item);
        CriticalError ReportGarsaviaApiDown(string problemCode, ServiceHealthStatusDataItem item);
        CriticalError ReportInternetDown(string problemCode, ExternalNetworkConnectionState connectionState);
        CriticalError ReportInvalidConfiguration(ConfigurationValidationError validationError);
        CriticalError ReportUnexpectedError(ServiceHealthStatusDataItem item);
        CriticalError ReportFilterDriverErrors(ServiceHealthStatusDataItem item);
        CriticalError ReportCorruptCredentials(ServiceHealthStatusDataItem item);
        CriticalError ReportAdObjectSkipped(ServiceHealthStatusDataItem item);
        CriticalError ReportDacQueueStalled(ServiceHealthStatusDataItem item);
        CriticalError ReportCrowdstrikeApiError(ServiceHealthStatusDataItem item);
        CriticalError ReportDomainMixedSelmeRioVersions(ServiceHealthStatusDataItem item);
        CriticalError ReportInsufficientLicenses();

        void ReportErrorResolved(ServiceHealthStatusDataItem item);
        void ReportInsufficientLicensesResolved(ServiceHealthStatusDataItem item);
    }
}
