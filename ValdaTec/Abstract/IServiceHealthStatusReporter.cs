/*
 * Declares the calls that feed service health. Most come in named pairs that report a problem and
 * its recovery: API reachability by URL, Active Directory availability, configuration validity,
 * queue stalls, mixed versions and license sufficiency. The rest report single issues such as
 * unexpected errors, filter errors, corrupt credentials and unremovable server records.
 */
using System;
using ValdaTec.Models;
using System.Collections.Generic;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ValdaTec.Abstract
{
    public interface IServiceHealthStatusReporter
    {
        /// <summary>
        /// The down form takes a URL and an ExternalNetworkConnectionState, the state type
        /// IExternalNetworkCheck.ReportStatus receives. The up form takes only the URL.
        /// </summary>
        void ReportGarsaviaApiDown(string url, ExternalNetworkConnectionState status);
        void ReportGarsaviaApiUp(string url);

        void ReportGarsaviaAdApiDown(string url, ExternalNetworkConnectionState status);
        void ReportGarsaviaAdApiUp(string url);

        void ReportActiveDirectoryDown(string message, Exception exception);
        void ReportActiveDirectoryUp();

        void ReportInvalidConfiguration(ApiKeyStatus keyStatus, IReadOnlyList<ConfigurationValidationError> validationErrors);

        void ReportValidConfiguration();

        /// <summary>
        /// Takes the same target-site and exception pair as IUnexpectedErrorHandler.Handle.
        /// </summary>
        void ReportUnexpectedError(string targetSite, Exception exception);

        void ReportFilterErrors(IReadOnlyList<GarsaviaFilterDriverError> errors);

        void ReportCorruptCredentials(IReadOnlyList<string> accounts);

        /// <summary>
        /// Its two arguments match IAdAccessIssueStatusReporter's AdAccessSource property and
        /// GetSkippedObjects result, so a reporter's collected state can be passed in directly.
        /// </summary>
        void ReportAdAttributeAccessIssues(AdAccessSource adAccessSource, IReadOnlyDictionary<string, IEnumerable<string>> skippedObjects);

        void ReportUnableToRemoveServerRecord(string machineId, string hostName, Exception exception);

        /// <summary>
        /// Takes the DN of the deferred-call container, the DeferredApiCall record and the
        /// HttpResponse&lt;object&gt; received. ReportDacQueueResumed takes nothing, and
        /// IServiceHealthStatus exposes a DacQueueIsStalled flag.
        /// </summary>
        void ReportDacQueueStalled(string dacCallContainerDn, DeferredApiCall dacCallRecord, HttpResponse<object> response);

        void ReportDacQueueResumed();

        void ReportCrowdstrikeApiError(Exception exception);
        void ReportCrowdstrikeApiSuccess();

        void ReportDomainMixedSelmeRioVersions(IReadOnlyList<DomainMixedSelmeRioVersionsError> errors);

        void ReportDomainMixedSelmeRioVersionsResolved();

        void ReportInsufficientLicenses();
        void ReportSufficientLicenses();
    }
}
