using System.Collections.Generic;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;

namespace ValdaTec.Abstract
{
    /// <summary>
    /// Formats the texts of the critical errors shown to administrators and sent in alerts.
    /// </summary>
    public interface ICriticalErrorMessageFormatter
    {
        string GetActiveDirectoryDownErrorMessage(string details);
        string GetAdApiDownErrorMessage(string details);
        string GetGarsaviaApiDownErrorMessage(string details);
        string GetInternetDownErrorMessage(ExternalNetworkConnectionState connectionStatus);
        string GetInvalidConfigurationErrorMessage(string details);
        string GetFilterDriverErrorMessage(string details);
        string GetCorruptCredentialsErrorMessage(string accounts);
        string GetUnexpectedErrorMessage(string targetSite, string exceptionMessage);
        string GetAdObjectSkippedErrorMessage(Dictionary<AdAccessSource, IReadOnlyDictionary<string, IEnumerable<string>>> skippedObjectMapping);
        string GetDacQueueStalledErrorMessage(string details);
        string GetGetCrowdstrikeApiErrorMessage(string details);
        string GetMixedSelmeRioVersionsErrorMessage(string errorDetails);
        string GetInsufficientLicensesErrorMessage();
    }
}
