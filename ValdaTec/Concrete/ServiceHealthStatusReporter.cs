/*
 * Records health problems and recoveries in a shared health-status object, keeping each tracked
 * problem as an item keyed by a fixed or computed signature string. Most failure reports first
 * log, then find or create their item inside a SetValue callback. They then hand the item to
 * HandleHealthStatusReport, which counts occurrences within a time window and runs the supplied
 * reporting delegate once a threshold is reached. It then stamps the item so later occurrences
 * raise no new alert. Recovery reports set the matching flag and remove the item, usually sending
 * a resolution notice, so a later failure starts a fresh count. Two methods skip the counting
 * helper for repeat reports and write item data directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Concrete
{
    /// <summary>
    /// Each tracked problem lives in one of three dictionaries keyed by its Signature string:
    /// HealthCheckItems for connectivity and configuration checks, ErrorItems for errors and
    /// WarningItems for warnings. The key is also stored in the item's Signature, so a down report
    /// and its matching up report must use identical strings and the same dictionary.
    /// </summary>
    public class ServiceHealthStatusReporter : IServiceHealthStatusReporter
    {
        /// <summary>
        /// Holds the shared health data; every change made here happens inside a callback passed to
        /// SetValue, which hands in the data object to mutate.
        /// </summary>
        private readonly IServiceHealthStatus healthStatus;
        /// <summary>
        /// Receives the alert when a threshold is first crossed and the resolution notice when a
        /// problem clears; the CriticalError its report methods return is kept on the item as
        /// OriginalError.
        /// </summary>
        private readonly ICriticalErrorReporter errorReporter;
        private readonly IDateTimeProvider dateTimeProvider;
        /// <summary>
        /// Supplies the default threshold count and period; several methods replace the count, and
        /// one method also replaces the period, with fixed values.
        /// </summary>
        private readonly ITestingModeAdjustedValueProvider testingValueProvider;
        private readonly ILoggerService loggerService;
        /// <summary>
        /// Maps an exception to the signature under which unexpected errors are grouped, so
        /// exceptions that map to equal signatures share one counter and one alert.
        /// </summary>
        private readonly IErrorSignatureCalculator signatureCalculator;
        /// <summary>
        /// Builds the message shown for repeat mixed-version reports.
        /// </summary>
        private readonly ICriticalErrorMessageFormatter criticalErrorMessageFormatter;

        public ServiceHealthStatusReporter(
            IServiceHealthStatus healthStatus,
            ICriticalErrorReporter errorReporter,
            IDateTimeProvider dateTimeProvider,
            ITestingModeAdjustedValueProvider testingValueProvider,
            ILoggerService loggerService,
            IErrorSignatureCalculator signatureCalculator,
            ICriticalErrorMessageFormatter criticalErrorMessageFormatter)
        {
            this.healthStatus = healthStatus;
            this.errorReporter = errorReporter;
            this.dateTimeProvider = dateTimeProvider;
            this.testingValueProvider = testingValueProvider;
            this.loggerService = loggerService;
            this.signatureCalculator = signatureCalculator;
            this.criticalErrorMessageFormatter = criticalErrorMessageFormatter;
        }

        /// <summary>
        /// The exception may be null; the log line and the stored error then carry no exception
        /// text. Every failure is counted against one fixed health-check item.
        /// </summary>
        public void ReportActiveDirectoryDown(string message, Exception exception)
        {
            loggerService.Debug(
                LogEventCategory.StatusReporting,
                LogEventFunctionalArea.SystemHealth,
                "Active Directory is DOWN: " + message + " - " + (exception?.Message ?? string.Empty));
            healthStatus.SetValue(
                data =>
                {
                    // Reuses the item left by earlier failures, so counts accumulate across calls
                    // until the up report removes the item.
                    if (!data.HealthCheckItems.TryGetValue("8A43B0AA-9651-48F7-A29A-36DA3D92F5D6", out var value))
                    {
                        value = new ServiceHealthStatusDataItem()
                        {
                            Signature = "8A43B0AA-9651-48F7-A29A-36DA3D92F5D6"
                        };
                        data.HealthCheckItems.Add(value.Signature, value);
                    }

                    HandleHealthStatusReport(
                        message,
                        exception,
                        null,
                        value,
                        data,
                        testingValueProvider.GetHealthCheckErrorThresholdMinErrors(),
                        testingValueProvider.GetHealthCheckErrorThresholdMinPeriod(),
                        () =>
                        {
                            // Runs only when the threshold is first crossed, so the availability
                            // flag is cleared only at that point and stays true while failures are
                            // still below the threshold.
                            var error = errorReporter.ReportActiveDirectoryDown(value);
                            data.ActiveDirectoryAvailable = false;
                            return error;
                        });
                });
        }

        public void ReportActiveDirectoryUp()
        {
            loggerService.Debug(
                LogEventCategory.StatusReporting,
                LogEventFunctionalArea.SystemHealth,
                "Active Directory is up");
            healthStatus.SetValue(
                x =>
                {
                    x.ActiveDirectoryAvailable = true;
                    // The flag is set on every call, but a resolution notice is sent only when a
                    // failure item exists, so repeated up reports send nothing extra. Removing the
                    // item also discards its count, so the next failure starts again from one.
                    if (x.HealthCheckItems.TryGetValue("8A43B0AA-9651-48F7-A29A-36DA3D92F5D6", out var healthCheckItem))
                    {
                        x.HealthCheckItems.Remove("8A43B0AA-9651-48F7-A29A-36DA3D92F5D6");
                        errorReporter.ReportErrorResolved(healthCheckItem);
                    }
                });
        }

        /// <summary>
        /// urlEndpoint may be blank for the periodic check; the log then uses the placeholder
        /// context and no URL is added to the stored details.
        /// </summary>
        public void ReportGarsaviaAdApiDown(string urlEndpoint, ExternalNetworkConnectionState status)
        {
            var context = string.IsNullOrWhiteSpace(urlEndpoint) ? "HealthCheck" : urlEndpoint;
            loggerService.Debug(
                LogEventCategory.StatusReporting,
                LogEventFunctionalArea.SystemHealth,
                $"Garsavia AD API is UNREACHABLE: {status} for {context}");
            healthStatus.SetValue(
                data =>
                {
                    // A fresh details object is used for a new item, and also when the stored
                    // details are missing or of another type.
                    var statusDetails = new ServiceHealthStatusInternetDownErrorDetails();

                    if (!data.HealthCheckItems.TryGetValue("24B24B25-1577-4425-B800-34EC8483D8B4", out var value))
                    {
                        value = new ServiceHealthStatusDataItem()
                        {
                            Signature = "24B24B25-1577-4425-B800-34EC8483D8B4"
                        };
                        data.HealthCheckItems.Add(value.Signature, value);
                    }
                    else
                    {
                        // Only merge into existing status info if an existing health check item was located
                        var existingStatusDetails = value.LastErrorData?.Details as ServiceHealthStatusInternetDownErrorDetails;
                        // Taking the stored object means the changes below modify details already
                        // on the item. URLs therefore keep accumulating and ConnectionStatus keeps
                        // updating even after the alert has fired, when the helper no longer
                        // replaces LastErrorData.
                        if (existingStatusDetails != null)
                        {
                            statusDetails = existingStatusDetails;
                        }
                    }

                    // In merged details the latest status always overwrites the earlier one.
                    statusDetails.ConnectionStatus = status;

                    // Track urls with accessibility issues
                    if (!string.IsNullOrWhiteSpace(urlEndpoint))
                    {
                        // Keeps FailedUrls free of duplicates; two failures for the same URL leave
                        // a single entry.
                        if (!statusDetails.FailedUrls.Contains(urlEndpoint))
                        {
                            statusDetails.FailedUrls.Add(urlEndpoint);
                        }
                    }

                    HandleHealthStatusReport(
                        $"Garsavia AD API health check failed: {status}",
                        null,
                        statusDetails,
                        value,
                        data,
                        testingValueProvider.GetHealthCheckErrorThresholdMinErrors(),
                        testingValueProvider.GetHealthCheckErrorThresholdMinPeriod(),
                        () =>
                        {
                            // Only Unreachable is reported as an API outage carrying the item; any
                            // other status is reported as an internet outage with just the
                            // signature and status. The choice uses the status of the call that
                            // crosses the threshold, not that of earlier calls.
                            var error = status == ExternalNetworkConnectionState.Unreachable
                                ? errorReporter.ReportAdApiDown("24B24B25-1577-4425-B800-34EC8483D8B4", value)
                                : errorReporter.ReportInternetDown("24B24B25-1577-4425-B800-34EC8483D8B4", status);
                            data.GarsaviaAdApiReachable = false;
                            return error;
                        });
                });
        }

        public void ReportGarsaviaAdApiUp(string urlEndpoint)
        {
            var context = string.IsNullOrWhiteSpace(urlEndpoint) ? "HealthCheck" : urlEndpoint;
            loggerService.Debug(
                LogEventCategory.StatusReporting,
                LogEventFunctionalArea.SystemHealth,
                $"Garsavia AD API is reachable for {context}");
            healthStatus.SetValue(
                x =>
                {
                    x.GarsaviaAdApiReachable = true;
                    // Uses the same signature as the down report so the matching item is found and
                    // cleared.
                    if (x.HealthCheckItems.TryGetValue("24B24B25-1577-4425-B800-34EC8483D8B4", out var healthCheckItem))
                    {
                        x.HealthCheckItems.Remove("24B24B25-1577-4425-B800-34EC8483D8B4");
                        errorReporter.ReportErrorResolved(healthCheckItem);
                    }
                });
        }

        /// <summary>
        /// Unlike the AD API report, details are rebuilt on every call and no URL list is kept; url
        /// only affects the log text.
        /// </summary>
        public void ReportGarsaviaApiDown(string url, ExternalNetworkConnectionState status)
        {
            var context = string.IsNullOrWhiteSpace(url) ? "HealthCheck" : url;
            loggerService.Debug(
                LogEventCategory.StatusReporting,
                LogEventFunctionalArea.SystemHealth,
                $"Garsavia API is UNREACHABLE: {status} for {context}");
            healthStatus.SetValue(
                data =>
                {
                    if (!data.HealthCheckItems.TryGetValue("AED08DAD-D3EB-46DB-A603-DF184D6C61E9", out var value))
                    {
                        value = new ServiceHealthStatusDataItem()
                        {
                            Signature = "AED08DAD-D3EB-46DB-A603-DF184D6C61E9"
                        };
                        data.HealthCheckItems.Add(value.Signature, value);
                    }

                    HandleHealthStatusReport(
                        $"Garsavia API health check failed: {status}",
                        null,
                        new ServiceHealthStatusInternetDownErrorDetails()
                        {
                            ConnectionStatus = status
                        },
                        value,
                        data,
                        testingValueProvider.GetHealthCheckErrorThresholdMinErrors(),
                        testingValueProvider.GetHealthCheckErrorThresholdMinPeriod(),
                        () =>
                        {
                            // The same split as the AD API report: Unreachable becomes an API
                            // outage, any other status an internet outage, judged by the status of
                            // the call that fires the alert.
                            var error = status == ExternalNetworkConnectionState.Unreachable
                                ? errorReporter.ReportGarsaviaApiDown("AED08DAD-D3EB-46DB-A603-DF184D6C61E9", value)
                                : errorReporter.ReportInternetDown("AED08DAD-D3EB-46DB-A603-DF184D6C61E9", status);
                            data.GarsaviaApiReachable = false;
                            return error;
                        });
                });
        }

        public void ReportGarsaviaApiUp(string url)
        {
            var context = string.IsNullOrWhiteSpace(url) ? "HealthCheck" : url;
            loggerService.Debug(
                LogEventCategory.StatusReporting,
                LogEventFunctionalArea.SystemHealth,
                $"Garsavia API is reachable for {context}");
            healthStatus.SetValue(
                x =>
                {
                    x.GarsaviaApiReachable = true;
                    // Clearing the item resets its count, so the next failure starts a new window.
                    if (x.HealthCheckItems.TryGetValue("AED08DAD-D3EB-46DB-A603-DF184D6C61E9", out var healthCheckItem))
                    {
                        x.HealthCheckItems.Remove("AED08DAD-D3EB-46DB-A603-DF184D6C61E9");
                        errorReporter.ReportErrorResolved(healthCheckItem);
                    }
                });
        }

        /// <summary>
        /// Treats validationErrors as the complete result of one configuration check. Each reported
        /// kind is counted under its own signature, and the item for every kind not reported is
        /// removed as resolved. The list must be non-null, since its Count and items are read at
        /// once.
        /// </summary>
        public void ReportInvalidConfiguration(
            ApiKeyStatus keyStatus,
            IReadOnlyList<ConfigurationValidationError> validationErrors)
        {
            loggerService.Debug(
                LogEventCategory.StatusReporting,
                LogEventFunctionalArea.SystemHealth,
                $"Garsavia configuration is INVALID: {validationErrors.Count} problem(s) detected: {string.Join(Environment.NewLine, validationErrors.Select(x => x.Message))}");
            healthStatus.SetValue(
                data =>
                {
                    // The key status is stored on every call, whatever the thresholds.
                    data.KeyStatus = keyStatus;
                    
                    // Replace all error values in HealthCheckItems with those of the current configuration check

                    // First track all known error types that weren't reported on this round so we can remove those items
                    var resolvedErrorTypes = validationErrors.Select(b => b.Kind).ToArray();
                    // resolvedErrorTypes holds the kinds reported in this round, and this loop
                    // collects every other enum kind into unresolvedErrorTypes. Those are the
                    // items removed further down; for example, if only one kind is reported, the
                    // items for all remaining kinds are cleared.
                    var unresolvedErrorTypes = new List<ConfigurationValidationErrorKind>();
                    var errorKinds = Enum.GetValues(typeof(ConfigurationValidationErrorKind));
                    foreach (var errorKind in errorKinds)
                    {
                        var errorKindValue = (ConfigurationValidationErrorKind)errorKind;
                        if (!resolvedErrorTypes.Contains(errorKindValue))
                        {
                            unresolvedErrorTypes.Add(errorKindValue);
                        }
                    }

                    // Handle all reported error kinds
                    foreach (var validationError in validationErrors)
                    {
                        // Each kind gets its own signature, built from the fixed prefix plus the
                        // kind name, so kinds are counted and alerted independently. A kind that
                        // appears twice in one list maps to the same item and is counted twice in
                        // one round.
                        var signature = $"C1BA6037-0F27-4F6F-91F5-581E12CA92B7-{validationError.Kind}";
                        if (!data.HealthCheckItems.TryGetValue(signature, out var value))
                        {
                            value = new ServiceHealthStatusDataItem()
                            {
                                Signature = signature
                            };
                            data.HealthCheckItems.Add(value.Signature, value);
                        }

                        HandleHealthStatusReport(
                            $"Invalid configuration detected: ({validationError.Kind}) {validationError.Message}",
                            null,
                            new ServiceHealthStatusInvalidConfigurationDetails()
                            {
                                ValidationError = validationError
                            },
                            value,
                            data,
                            testingValueProvider.GetHealthCheckErrorThresholdMinErrors(),
                            testingValueProvider.GetHealthCheckErrorThresholdMinPeriod(),
                            () =>
                            {
                                var error = errorReporter.ReportInvalidConfiguration(validationError);
                                // The overall valid flag is cleared only when a kind crosses its
                                // threshold; this method has no path that sets it back to true.
                                data.ConfigurationValid = false;
                                return error;
                            });
                    }

                    // Remove all resolved error items
                    foreach (var errorKind in unresolvedErrorTypes)
                    {
                        // Uses the same prefix-plus-kind format as above so that it finds the
                        // items created there.
                        var signature = $"C1BA6037-0F27-4F6F-91F5-581E12CA92B7-{errorKind}";
                        if (data.HealthCheckItems.TryGetValue(signature, out var value))
                        {
                            data.HealthCheckItems.Remove(signature);
                            errorReporter.ReportErrorResolved(value);
                        }
                    }

                    // Remove legacy config error from legacy releases where error tracking was managed 
                    // at the parent object for the overall invalid configuration error
                    if (data.HealthCheckItems.TryGetValue("C1BA6037-0F27-4F6F-91F5-581E12CA92B7", out var legacy))
                    {
                        // The prefix-only key is cleared whenever it is present, after the
                        // per-kind items have been handled.
                        RemoveLegacyConfigError(data, legacy);
                    }
                });
        }

        /// <summary>
        /// Marks configuration valid with key status Ok, and clears every per-kind configuration
        /// item as well as the prefix-only key, sending a resolution notice for each.
        /// </summary>
        public void ReportValidConfiguration()
        {
            loggerService.Debug(
                LogEventCategory.StatusReporting,
                LogEventFunctionalArea.SystemHealth,
                $"Garsavia configuration is valid");
            healthStatus.SetValue(
                data =>
                {
                    data.ConfigurationValid = true;
                    data.KeyStatus = ApiKeyStatus.Ok;

                    // Resolve any existing issues that are tracked by signature

                    var errorKinds = new List<ConfigurationValidationErrorKind>();
                    // Walks all enum values rather than the stored items, so only keys in the
                    // prefix-plus-kind form are touched.
                    foreach (var errorKind in Enum.GetValues(typeof(ConfigurationValidationErrorKind)))
                    {
                        var validationError = (ConfigurationValidationErrorKind)errorKind;
                        errorKinds.Add(validationError);
                    }
                    foreach (var errorKind in errorKinds)
                    {
                        var signature = $"C1BA6037-0F27-4F6F-91F5-581E12CA92B7-{errorKind}";
                        if (data.HealthCheckItems.TryGetValue(signature, out var value))
                        {
                            data.HealthCheckItems.Remove(signature);
                            errorReporter.ReportErrorResolved(value);
                        }
                    }

                    // Remove the legacy item, if still present
                    
                    if (data.HealthCheckItems.TryGetValue("C1BA6037-0F27-4F6F-91F5-581E12CA92B7", out var legacy))
                    {
                         // Removes the prefix-only item and reports it resolved.
                         RemoveLegacyConfigError(data, legacy);
                    }

                });
        }

        /// <summary>
        /// The exception must be non-null, since its Message is read at once. Occurrences are
        /// grouped in ErrorItems by the calculator's signature, so exceptions with different
        /// signatures get separate counters and alerts.
        /// </summary>
        public void ReportUnexpectedError(string targetSite, Exception exception)
        {
            var message = "Unexpected error in " + targetSite + ": " + exception.Message;
            loggerService.Error(
                LogEventCategory.StatusReporting,
                LogEventFunctionalArea.SystemHealth,
                exception,
                message);
            healthStatus.SetValue(
                x =>
                {
                    // Two calls whose exceptions yield the same signature increment the same item,
                    // even if their targetSite values differ.
                    var signature = signatureCalculator.Calculate(exception);
                    if (!x.ErrorItems.TryGetValue(signature, out var item))
                    {
                        item = new ServiceHealthStatusDataItem()
                        {
                            Signature = signature
                        };
                        x.ErrorItems.Add(item.Signature, item);
                    }

                    // When the alert fires, the reporter receives the item, whose LastErrorData
                    // then holds this call's message, exception and TargetSite.
                    HandleHealthStatusReport(
                        message,
                        exception,
                        new ServiceHealthStatusUnexpectedErrorDetails()
                        {
                            TargetSite = targetSite
                        },
                        item,
                        x,
                        testingValueProvider.GetHealthCheckErrorThresholdMinErrors(),
                        testingValueProvider.GetHealthCheckErrorThresholdMinPeriod(),
                        () => errorReporter.ReportUnexpectedError(item));
                });
        }

        /// <summary>
        /// One fixed error item covers all filter driver errors, with a fixed count of two. A
        /// single batch therefore never alerts; for example, batches at minute 0 and minute 3 alert
        /// on the second one if the period is at least 3 minutes.
        /// </summary>
        public void ReportFilterErrors(IReadOnlyList<GarsaviaFilterDriverError> errors)
        {
            loggerService.Debug(
                LogEventCategory.StatusReporting,
                LogEventFunctionalArea.SystemHealth,
                $"{errors.Count} new Garsavia Filter Driver error(s) detected");
            healthStatus.SetValue(
                x =>
                {
                    if (!x.ErrorItems.TryGetValue("B86D2D08-2E35-4C74-9F81-4AB966E88C2D", out var item))
                    {
                        item = new ServiceHealthStatusDataItem()
                        {
                            Signature = "B86D2D08-2E35-4C74-9F81-4AB966E88C2D"
                        };
                        x.ErrorItems.Add(item.Signature, item);
                    }

                    // ToArray stores a new array, so later changes to the caller's list do not
                    // alter the stored details.
                    HandleHealthStatusReport(
                        $"{errors.Count} new Garsavia Filter Driver error(s) detected",
                        null,
                        new ServiceHealthFilterDriverErrorDetails()
                        {
                            Errors = errors.ToArray()
                        },
                        item,
                        x,
                        2,
                        testingValueProvider.GetHealthCheckErrorThresholdMinPeriod(),
                        () => errorReporter.ReportFilterDriverErrors(item));
                });
        }

        /// <summary>
        /// With a count of one the first report alerts at once; later calls leave the item
        /// unchanged, because the helper skips items that have already alerted.
        /// </summary>
        public void ReportCorruptCredentials(IReadOnlyList<string> accounts)
        {
            loggerService.Debug(
                LogEventCategory.StatusReporting,
                LogEventFunctionalArea.SystemHealth,
                $"{accounts.Count} corrupt credential file(s) encountered");
            healthStatus.SetValue(
                x =>
                {
                    if (!x.ErrorItems.TryGetValue("5690B77D-AB87-4EB7-B0C8-2DA336EAF1E1", out var item))
                    {
                        item = new ServiceHealthStatusDataItem()
                        {
                            Signature = "5690B77D-AB87-4EB7-B0C8-2DA336EAF1E1"
                        };
                        x.ErrorItems.Add(item.Signature, item);
                    }

                    HandleHealthStatusReport(
                        $"{accounts.Count} corrupt credential file(s) encountered",
                        null,
                        new ServiceHealthCorruptCredentialErrorDetails()
                        {
                            Accounts = accounts.ToArray()
                        },
                        item,
                        x,
                        1,
                        testingValueProvider.GetHealthCheckErrorThresholdMinPeriod(),
                        () => errorReporter.ReportCorruptCredentials(item));
                });
        }

        /// <summary>
        /// Keeps one warning per access source, with the source value appended to the signature,
        /// and writes no log entry. It alerts on the first report with an empty message. The stored
        /// details are a one-entry dictionary from the source to the skipped objects.
        /// </summary>
        public void ReportAdAttributeAccessIssues(
            AdAccessSource adAccessSource,
            IReadOnlyDictionary<string, IEnumerable<string>> skippedObjects)
        {
            healthStatus.SetValue(
                x =>
                {
                    var signature = $"D1F8E1BA-ABC0-4CC8-B2AA-7C101D4F922D-{adAccessSource}";
                    if (!x.WarningItems.TryGetValue(signature, out var item))
                    {
                        item = new ServiceHealthStatusDataItem()
                        {
                            Signature = signature
                        };
                        x.WarningItems.Add(item.Signature, item);
                    }

                    HandleHealthStatusReport(
                        string.Empty,
                        null,
                        new Dictionary<AdAccessSource, IReadOnlyDictionary<string, IEnumerable<string>>>()
                        {
                            { adAccessSource, skippedObjects }
                        },
                        item,
                        x,
                        1,
                        testingValueProvider.GetHealthCheckErrorThresholdMinPeriod(),
                        () => errorReporter.ReportAdObjectSkipped(item));
                });
        }

        /// <summary>
        /// Skips the counting helper. A new warning item is created already marked as detected,
        /// with a CriticalError built here, so the error reporter is never called. Every call
        /// increments Count and replaces LastErrorData with the latest message and exception, which
        /// must be non-null.
        /// </summary>
        public void ReportUnableToRemoveServerRecord(string machineId, string hostName, Exception exception)
        {
            healthStatus.SetValue(
                x =>
                {
                    var signature = "03171B8A-4268-4298-A0D1-10687667A751";
                    var message = "Garsavia for Active Directory was unable to permanently remove the server record for Machine ID " +
                                  machineId +
                                  " (Hostname: " +
                                  hostName +
                                  "). Restarting the Garsavia Service may resolve the problem. Details: " +
                                  exception.Message;
                    if (!x.WarningItems.TryGetValue(signature, out var item))
                    {
                        // The nested AlertTracking initializer sets properties on the
                        // AlertTracking object the item already holds; it does not assign a new
                        // object.
                        item = new ServiceHealthStatusDataItem()
                        {
                            Signature = signature,
                            AlertTracking =
                            {
                                DetectionTimestamp = dateTimeProvider.Now,
                                OriginalError = new CriticalError(false, signature, message)
                            }
                        };
                        x.WarningItems.Add(item.Signature, item);
                    }

                    // Counted on every call, including the one that created the item; nothing here
                    // ever resets it.
                    item.Count++;
                    item.LastErrorData = new ServiceHealthStatusDataItemError()
                    {
                        Message = message,
                        ExceptionInfo = new ExceptionInfo(exception),
                        Timestamp = dateTimeProvider.UtcNow
                    };
                });
        }

        /// <summary>
        /// The record and response are serialized with Json.NET only for the debug log; the stored
        /// details keep the record together with the response's status code and message. The
        /// response must be non-null.
        /// </summary>
        public void ReportDacQueueStalled(
            string dacCallContainerDn,
            DeferredApiCall dacCallRecord,
            HttpResponse<object> response)
        {
            loggerService.Debug(
                LogEventCategory.StatusReporting,
                LogEventFunctionalArea.SystemHealth,
                "DAC queue processing stalled on: " +
                dacCallContainerDn +
                "\r\nRecord:\r\n" +
                Newtonsoft.Json.JsonConvert.SerializeObject(dacCallRecord, Newtonsoft.Json.Formatting.Indented) +
                "\r\nResponse:\r\n" +
                Newtonsoft.Json.JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.Indented));
            healthStatus.SetValue(
                x =>
                {
                    // Set on every stall report, before any threshold check, so the resumed report
                    // knows there is something to clear.
                    x.DacQueueIsStalled = true;
                    if (!x.ErrorItems.TryGetValue("8DEC4046-002E-46B3-A649-AD65050A9DC3", out var errorItem))
                    {
                        errorItem = new ServiceHealthStatusDataItem()
                        {
                            Signature = "8DEC4046-002E-46B3-A649-AD65050A9DC3"
                        };
                        x.ErrorItems.Add(errorItem.Signature, errorItem);
                    }

                    var details = new ServiceHealthStatusDacQueueStalledDetails()
                    {
                        ContainerDn = dacCallContainerDn,
                        Record = dacCallRecord,
                        StatusCode = response.StatusCode,
                        Message = response.Message
                    };

                    // With a count of one, the first stall alerts; the interpolated details use
                    // the details object's ToString.
                    HandleHealthStatusReport(
                        $"Deferred API Call queue processing stalled. Details: {details}",
                        null,
                        details,
                        errorItem,
                        x,
                        1,
                        testingValueProvider.GetHealthCheckErrorThresholdMinPeriod(),
                        () => errorReporter.ReportDacQueueStalled(errorItem));
                });
        }

        public void ReportDacQueueResumed()
        {
            healthStatus.SetValue(
                x =>
                {
                    // Without an earlier stall report the call does nothing, not even logging, so
                    // frequent resume calls produce no output.
                    if (!x.DacQueueIsStalled)
                    {
                        return; // exit, we didn't previously report stalled queue
                    }

                    loggerService.Debug(
                        LogEventCategory.StatusReporting,
                        LogEventFunctionalArea.SystemHealth,
                        "DAC queue processing resumed");
                    x.DacQueueIsStalled = false;
                    if (x.ErrorItems.TryGetValue("8DEC4046-002E-46B3-A649-AD65050A9DC3", out var errorItem))
                    {
                        x.ErrorItems.Remove("8DEC4046-002E-46B3-A649-AD65050A9DC3");
                        errorReporter.ReportErrorResolved(errorItem);
                    }
                });
        }

        /// <summary>
        /// Needs three errors within the threshold period before alerting; the exception is stored
        /// with each error while the item is still below the threshold.
        /// </summary>
        public void ReportCrowdstrikeApiError(Exception exception)
        {
            loggerService.Debug(
                LogEventCategory.StatusReporting,
                LogEventFunctionalArea.SystemHealth,
                exception.Message);
            healthStatus.SetValue(
                x =>
                {
                    if (!x.ErrorItems.TryGetValue("6A324FAC-AA53-4DC5-A6AA-B8ADD20091F9", out var item))
                    {
                        item = new ServiceHealthStatusDataItem()
                        {
                            Signature = "6A324FAC-AA53-4DC5-A6AA-B8ADD20091F9"
                        };
                        x.ErrorItems.Add(item.Signature, item);
                    }

                    var details = new ServiceHealthStatusCroudstrikeApiDetails()
                    {
                        Message = exception.Message
                    };
                    // The details built above appear only in the message text; the item's stored
                    // details are an empty anonymous object.
                    HandleHealthStatusReport(
                        $"The Crowdstrike NG-SIEM event reporting has encountered a problem. Details: {details}",
                        exception,
                        new
                        {
                        },
                        item,
                        x,
                        3,
                        testingValueProvider.GetHealthCheckErrorThresholdMinPeriod(),
                        () => errorReporter.ReportCrowdstrikeApiError(item));
                });
        }

        public void ReportCrowdstrikeApiSuccess()
        {
            healthStatus.SetValue(
                x =>
                {
                    // Removes the item without calling the error reporter, so the count restarts
                    // on the next error and no resolution notice is sent.
                    if (x.ErrorItems.TryGetValue("6A324FAC-AA53-4DC5-A6AA-B8ADD20091F9", out var item))
                    {
                        x.ErrorItems.Remove("6A324FAC-AA53-4DC5-A6AA-B8ADD20091F9");
                    }
                });
        }

        /// <summary>
        /// The first report creates a warning item and alerts at once through the helper, with an
        /// empty message. Later reports skip the helper: they overwrite LastErrorData with a
        /// formatted message and the newest errors, set ShowMessageFromLastErrorData and increment
        /// Count. The item therefore carries current details even after the alert.
        /// </summary>
        public void ReportDomainMixedSelmeRioVersions(
            IReadOnlyList<DomainMixedSelmeRioVersionsError> errors)
        {
            loggerService.Debug(
                LogEventCategory.StatusReporting,
                LogEventFunctionalArea.SystemHealth,
                "Found mixed Garsavia version in environment." +
                Environment.NewLine +
                string.Join(Environment.NewLine, errors.Select(e => e.MessageWithServerVersion)));
            healthStatus.SetValue(
                x =>
                {
                    var signature = "11865C8B-A99A-47A5-98B1-3BC48727E9BF";

                    var details = new ServiceHealthDomainMixedSelmeRioVersionsErrorDetails()
                    {
                        Errors = errors.ToArray()
                    };

                    if (x.WarningItems.TryGetValue(signature, out var errorItem))
                    {
                        // Also updates the overall last-error time, as the helper does for errors
                        // it records.
                        var now = dateTimeProvider.UtcNow;
                        x.LastErrorTime = now;
                        errorItem.ShowMessageFromLastErrorData = true;
                        errorItem.LastErrorData = new ServiceHealthStatusDataItemError()
                        {
                            Timestamp = now,
                            Message = criticalErrorMessageFormatter.GetMixedSelmeRioVersionsErrorMessage(
                                details.ErrorDetailsWithoutServerVersion),
                            Details = details
                        };
                        errorItem.Count++;
                    }
                    else
                    {
                        errorItem = new ServiceHealthStatusDataItem()
                        {
                            Signature = signature
                        };
                        x.WarningItems.Add(errorItem.Signature, errorItem);

                        HandleHealthStatusReport(
                            string.Empty,
                            null,
                            details,
                            errorItem,
                            x,
                            1,
                            testingValueProvider.GetHealthCheckErrorThresholdMinPeriod(),
                            () => errorReporter.ReportDomainMixedSelmeRioVersions(errorItem));
                    }
                });
        }

        public void ReportDomainMixedSelmeRioVersionsResolved()
        {
            healthStatus.SetValue(
                x =>
                {
                    // Logs and resolves only when the warning is present, so calls with nothing
                    // outstanding are silent.
                    if (x.WarningItems.TryGetValue(
                            "11865C8B-A99A-47A5-98B1-3BC48727E9BF",
                            out var errorItem))
                    {
                        loggerService.Debug(
                            LogEventCategory.StatusReporting,
                            LogEventFunctionalArea.SystemHealth,
                            "No longer detecting mixed Garsavia versions in the environment.");
                        x.WarningItems.Remove("11865C8B-A99A-47A5-98B1-3BC48727E9BF");
                        errorReporter.ReportErrorResolved(errorItem);
                    }
                });
        }

        /// <summary>
        /// Uses a fixed count of one and a fixed one-hour period instead of the testing-mode
        /// values. With a count of one the first report alerts, so the period has no effect.
        /// </summary>
        public void ReportInsufficientLicenses()
        {
            loggerService.Error(
                LogEventCategory.StatusReporting,
                LogEventFunctionalArea.SystemHealth,
                "Unprotected users detected due to insufficient licenses");
            healthStatus.SetValue(
                x =>
                {
                    var signature = "B1C3000E-2365-4A5B-98ED-A591E8ED0E30";
                    if (!x.ErrorItems.TryGetValue(signature, out var item))
                    {
                        item = new ServiceHealthStatusDataItem()
                        {
                            Signature = signature
                        };
                        x.ErrorItems.Add(item.Signature, item);
                    }

                    // The alert delegate ignores the item, and no details are stored.
                    HandleHealthStatusReport(
                        "Unprotected users detected due to insufficient licenses",
                        null,
                        null,
                        item,
                        x,
                        1,
                        TimeSpan.FromHours(1),
                        () => errorReporter.ReportInsufficientLicenses());
                });
        }

        public void ReportSufficientLicenses()
        {
            loggerService.Debug(
                LogEventCategory.StatusReporting,
                LogEventFunctionalArea.SystemHealth,
                "The number of policy users is within allocated licenses");
            healthStatus.SetValue(
                x =>
                {
                    const string signature = "B1C3000E-2365-4A5B-98ED-A591E8ED0E30";
                    // Resolution goes through a dedicated license-resolved report rather than the
                    // generic resolution notice.
                    if (x.ErrorItems.TryGetValue(signature, out var errorItem))
                    {
                        x.ErrorItems.Remove(signature);
                        errorReporter.ReportInsufficientLicensesResolved(errorItem);
                    }
                });
        }

        /// <summary>
        /// Removes the prefix-only configuration key from HealthCheckItems and reports it resolved;
        /// both callers check that the key exists and pass the item they found.
        /// </summary>
        private void RemoveLegacyConfigError(ServiceHealthStatusData data, ServiceHealthStatusDataItem legacyItem)
        {
            loggerService.Info(
                LogEventCategory.StatusReporting,
                LogEventFunctionalArea.SystemHealth,
                "Invalid configuration legacy item removed");
            data.HealthCheckItems.Remove("C1BA6037-0F27-4F6F-91F5-581E12CA92B7");
            errorReporter.ReportErrorResolved(legacyItem);
        }

        /// <summary>
        /// Shared counting rule for every failure item. An item with a DetectionTimestamp is
        /// ignored entirely, so an alert fires at most once until a caller removes the item.
        /// Otherwise the error is recorded and counted in a window starting at FirstErrorTimestamp.
        /// When the count reaches thresholdCount within thresholdPeriod, reportedAction runs and
        /// its CriticalError is stored with the detection time. A null reportedAction still marks
        /// the item detected, with a null OriginalError.
        /// </summary>
        private void HandleHealthStatusReport(
            string message,
            Exception exception,
            object details,
            ServiceHealthStatusDataItem value,
            ServiceHealthStatusData data,
            int thresholdCount,
            TimeSpan thresholdPeriod,
            Func<CriticalError> reportedAction = null)
        {
            // Items that have already alerted keep their LastErrorData and Count unchanged here.
            if (!value.AlertTracking.DetectionTimestamp.HasValue)
            {
                // One timestamp is used for every field set in this call, so the window check
                // compares consistent values.
                var now = dateTimeProvider.UtcNow;
                data.LastErrorTime = now;
                value.LastErrorData = new ServiceHealthStatusDataItemError()
                {
                    Message = message,
                    ExceptionInfo = exception != null ? new ExceptionInfo(exception) : null,
                    Timestamp = now,
                    Details = details
                };
                // A missing FirstErrorTimestamp means a new item: the window opens now with a
                // count of one.
                if (!value.FirstErrorTimestamp.HasValue)
                {
                    value.FirstErrorTimestamp = now;
                    value.Count = 1;
                }
                else
                {
                    value.Count++;
                }

                if (value.Count > 1)
                {
                    // An inclusive comparison in minutes. Example: with count 3 and a period of 10
                    // minutes, errors at minutes 0, 4 and 8 give counts 1, 2 and 3, and the third
                    // alerts because 8 <= 10 and 3 >= 3.
                    if ((now - value.FirstErrorTimestamp.Value).TotalMinutes <= thresholdPeriod.TotalMinutes)
                    {
                        if (value.Count >= thresholdCount)
                        {
                            var originalError = reportedAction?.Invoke();
                            value.AlertTracking.DetectionTimestamp = now;
                            value.AlertTracking.OriginalError = originalError;
                        }
                    }
                    else
                    {
                        // The window has expired, so the current error starts a new one. Example:
                        // errors at minutes 0 and 12 with a 10-minute period leave a count of 1
                        // and FirstErrorTimestamp at minute 12, so the earlier error no longer
                        // counts.
                        value.FirstErrorTimestamp = now;
                        value.Count = 1;
                    }
                }
                else // Just one so far
                {
                    // Only the first error of a new item's window reaches this branch; thresholds
                    // above one wait for further errors.
                    if (thresholdCount == 1)
                    {
                        // Special case so that a threshold of one error is reported on the first error itself
                        var originalError = reportedAction?.Invoke();
                        value.AlertTracking.DetectionTimestamp = now;
                        value.AlertTracking.OriginalError = originalError;
                    }
                }
            }
        }
    }
}
