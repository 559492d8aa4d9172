using System.Collections.Generic;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.Settings;

namespace ValdaTec.Abstract
{
    /// <summary>
    /// Builds the critical errors (problem code and message) reported for the health problems of the service.
    /// </summary>
    public interface ICriticalErrorProvider
    {
        CriticalError GetActiveDirectoryDownError(string details);
        CriticalError GetAdApiDownError(string problemCode, string details);
        CriticalError GetGarsaviaApiDownError(string problemCode, string details);
        CriticalError GetInternetDownError(string problemCode, ExternalNetworkConnectionState connectionStatus);
        CriticalError GetInvalidConfigurationError(bool resolvable, ConfigurationValidationError validationError);
        CriticalError GetFilterDriverError(IEnumerable<string> errors);
        CriticalError GetCorruptCredentialsError(IEnumerable<string> accounts);
        CriticalError GetUnexpectedError(string targetSite, string signature, ExceptionInfo exception);
        CriticalError GetAdObjectSkippedError(string signature, Dictionary<AdAccessSource, IReadOnlyDictionary<string, IEnumerable<string>>> skippedObjectMapping);
        CriticalError GetDacQueueStalledError(string details);
        CriticalError GetCrowdstrikeApiError(string details);
        CriticalError GetMixedSelmeRioVersionsError(string errorDetails);
        CriticalError GetInsufficientLicensesError();
    }
}
