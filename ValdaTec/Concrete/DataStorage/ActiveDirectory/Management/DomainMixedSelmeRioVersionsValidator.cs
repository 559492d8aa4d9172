/*
 * Checks, on the delegate machine only, that no registered server runs an older version than the
 * delegate, and reports the result to the health status reporter. Validate loads the composite
 * settings and returns without reporting anything when shared settings are missing or this machine
 * is not the delegate. It then collects the registered servers, including offline ones and itself.
 * Each server other than the delegate whose version compares lower becomes an error, in
 * server-name order. A non-empty error list is reported as mixed versions; otherwise the condition
 * is reported as resolved.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Management;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Settings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Management
{
    /// <summary>
    /// Responsible for validation that no other Garsavia for AD instance is running a version that is older than the current delegate
    /// </summary>
    public class DomainMixedSelmeRioVersionsValidator : IDomainMixedSelmeRioVersionsValidator
    {
        private readonly ILoggerService loggerService;
        private readonly IServiceHealthStatusReporter statusReporter;
        private readonly ICompositeSettingsProvider compositeSettingsProvider;        
        private readonly IMachinePersistentSettings machineSettingsProvider;

        /// <summary>
        /// DI Ctor
        /// </summary>
        /// <param name="loggerService"></param>
        /// <param name="statusReporter"></param>
        /// <param name="compositeSettingsProvider"></param>
        /// <param name="machineSettingsProvider"></param>
        public DomainMixedSelmeRioVersionsValidator(
            ILoggerService loggerService,
            IServiceHealthStatusReporter statusReporter,
            ICompositeSettingsProvider compositeSettingsProvider,
            IMachinePersistentSettings machineSettingsProvider)
        {
            this.loggerService = loggerService;
            this.statusReporter = statusReporter;
            this.compositeSettingsProvider = compositeSettingsProvider;
            this.machineSettingsProvider = machineSettingsProvider;
        }

        /// <inheritdoc/>
        public void Validate()
        {
            var mixedVersionErrors = new List<DomainMixedSelmeRioVersionsError>();

            try
            {
                SelmeRioCompositeSettings settings;

                settings = this.compositeSettingsProvider.Load();

                // With no shared settings, neither a problem nor a resolution is reported.
                if (settings?.SharedSettings != null)
                {
                    // Only if this machine is the current delegate should this validation be performed
                    if (!this.MachineIsDelegate(settings?.SharedSettings))
                    {
                        return;
                    }

                    // Offline servers and this machine are included. A stopped server on an older
                    // version is therefore still flagged, and the delegate's own record is
                    // available for the comparison.
                    var serverContainers = this.compositeSettingsProvider.GetServerContainers(
                        includeOffline: true, 
                        includeOfflineDelegate: true, 
                        includeSelf: true);

                    // The delegate's version comes from its registered server record.
                    // MachineIsDelegate has already confirmed that this machine is the delegate.
                    var serverMachine = serverContainers.FirstOrDefault(
                        x => settings.SharedSettings.IsMachineTheCurrentDelegate(x.MachineId));
                            
                    // If no record matches the delegate, no comparison happens. The list then
                    // stays empty and the else branch below reports the condition as resolved.
                    if (serverMachine != null)
                    {
                        // Delegate SelmeRio version should be equal to or greater than all other registered instances
                        SelmeRioVersion current = new SelmeRioVersion(serverMachine.SelmeRioVersion);

                        // Ordering by server name gives the error list a stable order.
                        foreach (GarsaviaAdServer serverContainer in serverContainers.OrderBy(s => s.ServerName))
                        {
                            if (serverContainer.MachineId == serverMachine.MachineId)
                            {
                                continue;
                            }
                                
                            // Only need to report if another registered server is on an older version
                            SelmeRioVersion other = new SelmeRioVersion(serverContainer.SelmeRioVersion);

                            // Only a strictly lower version is an error: a server on an equal or
                            // newer version is not reported. A lower one is added together with
                            // the delegate's version.
                            if (other < current)
                            {
                                mixedVersionErrors.Add(new DomainMixedSelmeRioVersionsError(serverContainer, current));
                            }
                        }
                    }

                    if (mixedVersionErrors.Any())
                    {
                        this.statusReporter.ReportDomainMixedSelmeRioVersions(mixedVersionErrors);
                    }
                    else
                    {
                        this.statusReporter.ReportDomainMixedSelmeRioVersionsResolved();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors gathered before the exception are discarded, and on this path nothing is
                // reported beyond the log entry.
                this.loggerService.Error(
                    LogEventCategory.General,
                    LogEventFunctionalArea.DataValidation,
                    ex,
                    "Unable to validate Garsavia for AD versions in the current environment.");                
            }
        }

        private bool MachineIsDelegate(SelmeRioSharedSettings sharedSettings)
        {
            // Null shared settings count as not being the delegate.
            return sharedSettings?.IsMachineTheCurrentDelegate(this.machineSettingsProvider.MachineId) ?? false;
        }
    }
}
