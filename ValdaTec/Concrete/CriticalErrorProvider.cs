/*
 * Builds CriticalError records for specific failure kinds, such as a directory outage, unreachable
 * APIs, lost internet, bad configuration, filter driver faults, corrupt credentials and licensing
 * shortfalls. Each method first asks the injected formatter for the message text, then pairs that
 * text with a problem code and a boolean flag. The problem code is either a fixed string literal
 * for that method, the caller's own code or signature, or a derived string in the configuration
 * case. The only state is the formatter, so calls can come in any order.
 */
using System;
using System.Collections.Generic;
using ValdaTec.Abstract;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.Settings;

namespace ValdaTec.Concrete
{
    public class CriticalErrorProvider : ICriticalErrorProvider
    {
        /// <summary>
        /// Supplies every message string; this class only chooses the codes and flags that go with
        /// them.
        /// </summary>
        private readonly ICriticalErrorMessageFormatter criticalErrorMessageFormatter;

        public CriticalErrorProvider(ICriticalErrorMessageFormatter criticalErrorMessageFormatter)
        {
            this.criticalErrorMessageFormatter = criticalErrorMessageFormatter;
        }

        /// <summary>
        /// Unlike the other API-down methods, this one ignores any caller code and always uses its
        /// own fixed literal.
        /// </summary>
        public CriticalError GetActiveDirectoryDownError(string details)
        {
            string errorMessage = criticalErrorMessageFormatter.GetActiveDirectoryDownErrorMessage(details);
            return new CriticalError(false, "8A43B0AA-9651-48F7-A29A-36DA3D92F5D6", errorMessage);
        }

        /// <summary>
        /// The caller's problemCode is passed through unchanged, so separate callers can report
        /// this failure under separate codes.
        /// </summary>
        public CriticalError GetAdApiDownError(string problemCode, string details)
        {
            string errorMessage = criticalErrorMessageFormatter.GetAdApiDownErrorMessage(details);
            return new CriticalError(false, problemCode, errorMessage);
        }

        public CriticalError GetGarsaviaApiDownError(string problemCode, string details)
        {
            string errorMessage = criticalErrorMessageFormatter.GetGarsaviaApiDownErrorMessage(details);
            return new CriticalError(false, problemCode, errorMessage);
        }

        public CriticalError GetInternetDownError(string problemCode, ExternalNetworkConnectionState connectionStatus)
        {
            string errorMessage = criticalErrorMessageFormatter.GetInternetDownErrorMessage(connectionStatus);
            return new CriticalError(false, problemCode, errorMessage);
        }

        /// <summary>
        /// The resolvable flag is forwarded as given, while the other methods hard-code the first
        /// CriticalError argument.
        /// </summary>
        public CriticalError GetInvalidConfigurationError(bool resolvable, ConfigurationValidationError validationError)
        {
            string errorMessage = criticalErrorMessageFormatter.GetInvalidConfigurationErrorMessage(validationError.Message);
            // Appends the error kind to a fixed prefix, so each kind gets its own code: a Kind
            // rendering as "Schema" yields the prefix, a hyphen, then "Schema".
            string problemCode = $"{"C1BA6037-0F27-4F6F-91F5-581E12CA92B7"}-{validationError.Kind}";
            return new CriticalError(resolvable, problemCode, errorMessage);
        }

        public CriticalError GetFilterDriverError(IEnumerable<string> errors)
        {
            // Puts each error on its own line: two errors "a" and "b" become "a", a newline, then
            // "b", and an empty sequence gives an empty string.
            string details = string.Join(Environment.NewLine, errors);
            string errorMessage = this.criticalErrorMessageFormatter.GetFilterDriverErrorMessage(details);
            return new CriticalError(false, "B86D2D08-2E35-4C74-9F81-4AB966E88C2D", errorMessage);
        }

        public CriticalError GetCorruptCredentialsError(IEnumerable<string> accounts)
        {
            // Account names are joined one per line, in the same way as the filter driver errors.
            string backDoorAccount = string.Join(Environment.NewLine, accounts);
            string errorMessage = this.criticalErrorMessageFormatter.GetCorruptCredentialsErrorMessage(backDoorAccount);
            return new CriticalError(false, "5690B77D-AB87-4EB7-B0C8-2DA336EAF1E1", errorMessage);
        }

        /// <summary>
        /// Only exception.Message reaches the formatter, and the signature becomes the problem
        /// code.
        /// </summary>
        public CriticalError GetUnexpectedError(string targetSite, string signature, ExceptionInfo exception)
        {
            string errorMessage = this.criticalErrorMessageFormatter.GetUnexpectedErrorMessage(targetSite, exception.Message);
            return new CriticalError(false, signature, errorMessage);
        }

        public CriticalError GetAdObjectSkippedError(string signature, Dictionary<AdAccessSource, IReadOnlyDictionary<string, IEnumerable<string>>> skippedObjectMapping)
        {
            string errorMessage = this.criticalErrorMessageFormatter.GetAdObjectSkippedErrorMessage(skippedObjectMapping);
            return new CriticalError(false, signature, errorMessage);
        }

        public CriticalError GetDacQueueStalledError(string details)
        {
            string errorMessage = this.criticalErrorMessageFormatter.GetDacQueueStalledErrorMessage(details);
            return new CriticalError(false, "8DEC4046-002E-46B3-A649-AD65050A9DC3", errorMessage);
        }

        public CriticalError GetCrowdstrikeApiError(string details)
        {
            string errorMessage = this.criticalErrorMessageFormatter.GetGetCrowdstrikeApiErrorMessage(details);
            return new CriticalError(false, "6A324FAC-AA53-4DC5-A6AA-B8ADD20091F9", errorMessage);
        }

        /// <summary>
        /// Passes true as the first CriticalError argument, the position
        /// GetInvalidConfigurationError fills from its resolvable parameter.
        /// </summary>
        public CriticalError GetMixedSelmeRioVersionsError(string errorDetails)
        {
            string errorMessage = this.criticalErrorMessageFormatter.GetMixedSelmeRioVersionsErrorMessage(errorDetails);
            return new CriticalError(true, "11865C8B-A99A-47A5-98B1-3BC48727E9BF", errorMessage);
        }

        /// <summary>
        /// The formatter gets no input here, so the message is the same on every call.
        /// </summary>
        public CriticalError GetInsufficientLicensesError()
        {
            string errorMessage = this.criticalErrorMessageFormatter.GetInsufficientLicensesErrorMessage();
            return new CriticalError(true, "B1C3000E-2365-4A5B-98ED-A591E8ED0E30", errorMessage);
        }
    }
}
