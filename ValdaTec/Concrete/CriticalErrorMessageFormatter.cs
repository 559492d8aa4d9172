using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ValdaTec.Abstract;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;

namespace ValdaTec.Concrete
{
    /// <summary>
    /// Texts of the critical errors reported by the service (shown in the health status and sent in alert emails).
    /// </summary>
    public class CriticalErrorMessageFormatter : ICriticalErrorMessageFormatter
    {
        private const string ProductName = "Garsavia for Active Directory";

        public string GetActiveDirectoryDownErrorMessage(string details)
        {
            return WithDetails($"{ProductName} is unable to access Active Directory on server {Environment.MachineName}.", details);
        }

        public string GetAdApiDownErrorMessage(string details)
        {
            return WithDetails($"{ProductName} on server {Environment.MachineName} is unable to reach the Garsavia AD API.", details);
        }

        public string GetGarsaviaApiDownErrorMessage(string details)
        {
            return WithDetails($"{ProductName} on server {Environment.MachineName} is unable to reach the Garsavia Passwords API. Passwords cannot be checked against the compromised password list.", details);
        }

        public string GetInternetDownErrorMessage(ExternalNetworkConnectionState connectionStatus)
        {
            string reason;
            switch (connectionStatus)
            {
                case ExternalNetworkConnectionState.CannotConnectToProxy:
                    reason = "Unable to connect to the configured proxy server. Check the proxy settings.";
                    break;
                case ExternalNetworkConnectionState.InternetDownOrFirewallBlocking:
                    reason = "The internet appears to be unreachable, or a firewall is blocking the connection.";
                    break;
                case ExternalNetworkConnectionState.InternetDownOrFirewallBlockingOrWrongProxyCreds:
                    reason = "The internet appears to be unreachable through the configured proxy: a firewall may be blocking the connection or the proxy credentials may be wrong.";
                    break;
                case ExternalNetworkConnectionState.EndpointOnlyUnreachable:
                    reason = "The network is up but the Garsavia service endpoint did not respond successfully.";
                    break;
                default:
                    reason = $"The network connection check failed ({connectionStatus}).";
                    break;
            }

            return $"{ProductName} on server {Environment.MachineName} is unable to reach the Garsavia cloud services. {reason}";
        }

        public string GetInvalidConfigurationErrorMessage(string details)
        {
            return WithDetails($"The configuration of {ProductName} is invalid.", details);
        }

        public string GetFilterDriverErrorMessage(string details)
        {
            return WithDetails($"The Garsavia password filter on server {Environment.MachineName} reported errors. Password changes may not be checked.", details);
        }

        public string GetCorruptCredentialsErrorMessage(string accounts)
        {
            return WithDetails($"{ProductName} on server {Environment.MachineName} found corrupt cached credentials for the following account(s). They will be rebuilt on the next password change.", accounts);
        }

        public string GetUnexpectedErrorMessage(string targetSite, string exceptionMessage)
        {
            return WithDetails($"{ProductName} on server {Environment.MachineName} encountered an unexpected error in {targetSite}.", exceptionMessage);
        }

        public string GetAdObjectSkippedErrorMessage(Dictionary<AdAccessSource, IReadOnlyDictionary<string, IEnumerable<string>>> skippedObjectMapping)
        {
            var sb = new StringBuilder();
            sb.Append($"{ProductName} on server {Environment.MachineName} was unable to read some Active Directory objects, which were skipped. Check the permissions of the service account on these objects.");

            foreach (var source in skippedObjectMapping ?? new Dictionary<AdAccessSource, IReadOnlyDictionary<string, IEnumerable<string>>>())
            {
                if (source.Value == null) continue;
                foreach (var skippedObject in source.Value)
                {
                    var attributes = skippedObject.Value?.ToArray() ?? new string[0];
                    sb.AppendLine();
                    sb.Append($"{source.Key}: {skippedObject.Key}");
                    if (attributes.Length > 0) sb.Append($" ({string.Join(", ", attributes)})");
                }
            }

            return sb.ToString();
        }

        public string GetDacQueueStalledErrorMessage(string details)
        {
            return WithDetails($"{ProductName} is unable to deliver queued data to the Garsavia API. Alerts and reports are delayed until the problem is resolved.", details);
        }

        public string GetGetCrowdstrikeApiErrorMessage(string details)
        {
            return WithDetails($"{ProductName} is unable to send events to the Crowdstrike NG-SIEM. Check the Crowdstrike settings.", details);
        }

        public string GetMixedSelmeRioVersionsErrorMessage(string errorDetails)
        {
            return WithDetails($"Domain controllers are running different versions of {ProductName}. Update every domain controller to the version of the delegate server.", errorDetails);
        }

        public string GetInsufficientLicensesErrorMessage()
        {
            return $"The number of users covered by the monitoring policies exceeds the licenses of the subscription. Some users are not protected by {ProductName}.";
        }

        private static string WithDetails(string message, string details)
        {
            return string.IsNullOrWhiteSpace(details)
                ? message
                : message + Environment.NewLine + "Details: " + details;
        }
    }
}
