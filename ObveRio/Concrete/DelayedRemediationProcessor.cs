/*
 * Periodically works through the compromised-user tracking records under a directory container and
 * applies delayed or administrator-overridden remediations when they are due.
 * ProcessDeferredRemediations runs only on the machine that the shared settings name as the
 * current delegate. It links the caller's token with one that is cancelled when the delegate
 * changes, and brackets the work with the AD access issue reporter's Begin and End.
 * RemediateAccounts enumerates the records one level down and hands each payload to
 * RemediateAccount. RemediateAccount cleans up deleted users, chooses between manual overrides and
 * the delay timer, rechecks the compromise, calls ICompromiseRemediationProvider, writes the item
 * back and soft-deletes the override objects. Exceptions for one record are caught and logged
 * there, so they do not escape into the enumeration callback.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Threading;
using ObveRio.Abstract;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Exceptions.Ldap;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.Ldap;
using ValdaTec.Models.Logging.Automation;
using ValdaTec.PInvoke.Wldap32;

namespace ObveRio.Concrete
{
	public class DelayedRemediationProcessor : IDelayedRemediationProcessor
    {
        private readonly ICompositeSettingsProvider settingsProvider;
	    private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly ICompromiseRemediationProvider remediationProvider;
	    private readonly IDateTimeProvider dateTimeProvider; 
	    private readonly IDeletedEntityCleanup deletedEntityCleanup;
	    private readonly IMachinePersistentSettings machinePersistentSettings;
        private readonly IDelayedRemediationCompromiseChecker checker;
        private readonly ILoggerService loggerService;
        /// <summary>
        /// A factory is injected so that each run gets its own reporter instance.
        /// </summary>
        private readonly Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory;
	    private readonly IGarsaviaAlertSender alertSender;
	    private readonly IGarsaviaSettingsChangeMonitor settingsChangeMonitor;

		public DelayedRemediationProcessor(
            ICompositeSettingsProvider settingsProvider,
			IAdDataAccessProvider adDataAccessProvider,
			ICompromiseRemediationProvider remediationProvider,
            IDateTimeProvider dateTimeProvider,
			IDeletedEntityCleanup deletedEntityCleanup,
			IMachinePersistentSettings machinePersistentSettings,
			IDelayedRemediationCompromiseChecker checker,
			ILoggerService loggerService,
			Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory,
			IGarsaviaSettingsChangeMonitor settingsChangeMonitor,
			IGarsaviaAlertSender alertSender
		)
		{
			this.settingsProvider = settingsProvider;
			this.adDataAccessProvider = adDataAccessProvider;
			this.remediationProvider = remediationProvider;
			this.dateTimeProvider = dateTimeProvider;
	        this.deletedEntityCleanup = deletedEntityCleanup;
	        this.machinePersistentSettings = machinePersistentSettings;
			this.checker = checker;
			this.loggerService = loggerService;
	        this.adAccessIssueStatusReporterFactory = adAccessIssueStatusReporterFactory;
	        this.alertSender = alertSender;
	        this.settingsChangeMonitor = settingsChangeMonitor;
		}

		/// <summary>
		/// Does nothing when the settings or shared settings are null, or when this machine is not
		/// the current delegate.
		/// </summary>
		public void ProcessDeferredRemediations(CancellationToken cancelToken)
		{
			var settings = settingsProvider.Load(true);

			if (settings?.SharedSettings != null && settings.SharedSettings.IsMachineTheCurrentDelegate(machinePersistentSettings.MachineId))
			{
				// Cancellation is checked only after the delegate test and before any event
				// subscription or directory access.
				if (cancelToken.IsCancellationRequested)
				{
					return;
				}

				// This source is cancelled by the DelegateChanged event. The linked token
				// therefore stops a run when either the caller cancels or another machine becomes
				// delegate mid-run.
				using (var delegateChangedTokenSource = new CancellationTokenSource())
				{
					using (var cancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, delegateChangedTokenSource.Token))
					{
						// The handler is kept in a variable so the same delegate instance can be
						// removed in the finally block. Otherwise it would stay attached and later
						// call Cancel on a disposed source.
						EventHandler onDelegateChanged = (s, e) => delegateChangedTokenSource.Cancel();
						settingsChangeMonitor.DelegateChanged += onDelegateChanged;

						try
						{
							var skipper = adAccessIssueStatusReporterFactory();

							skipper.Begin(AdAccessSource.DelayedRemediation);

							try
							{
								RemediateAccounts(cancelTokenSource.Token, settings, skipper);
							}
							finally
							{
								// End runs in finally, so it is reached even when remediation
								// throws or is cancelled.
								skipper.End();
							}
						}
						finally
						{
							// The handler is unsubscribed before the using blocks dispose the
							// token sources it refers to.
							settingsChangeMonitor.DelegateChanged -= onDelegateChanged;
						}
					}
				}
			}
		}

        private void RemediateAccounts(CancellationToken cancelToken, SelmeRioCompositeSettings settings, IAdAccessIssueStatusReporter ldapObjectSkipper)
		{
			// A one-level search with a filter matching every object lists each tracking record.
			// Only the url attribute is requested, and each record's payload is read from it
			// below.
			adDataAccessProvider.EnumerateAllChildObjects(AdContainerId.GarsaviaCompromisedUsers().DistinguishedName.ToString(), SearchScope.OneLevel, "(objectClass=*)", new[] { "url" }, cancelToken, false, rec =>
                {
                    // Waits up to 250 ms before each record, so 40 records can add up to 10
                    // seconds. When the token is cancelled the call returns true and this record
                    // is skipped.
                    if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                    {
                        return;
                    }

                    var item = rec.ReadUrlPayload<CompromiseTrackingItem>();

                    if (item != null)  // will be null if the user was swept from compromised users before but has lingering compromised user child records
                    {
                        RemediateAccount(item, settings, ldapObjectSkipper);
                    }
                }
            );
		}

        /// <summary>
        /// Handles one tracking record. It catches every exception itself, so one bad record does
        /// not end processing of the others.
        /// </summary>
        private void RemediateAccount(CompromiseTrackingItem item, SelmeRioCompositeSettings settings, IAdAccessIssueStatusReporter ldapObjectSkipper)
        {
	        try
	        {
	            // this call is idempotent but we want it early (right away, even in testing mode with several hour delays
	            // to cleanup artifacts for deleted users
				// only handling a user deletion in this case, not a group deletion
	            if (deletedEntityCleanup.WasUserDeleted(item.AccountGuid))
	            {
	                deletedEntityCleanup.RemoveUserArtifacts(item.AccountGuid, item.AccountName);
	                return;
                }

                // The user's tracking container, where the item is written back and beneath which
                // the override objects are read.
                var userDistinguishedName = AdContainerId.GarsaviaCompromisedUser(item.AccountGuid).DistinguishedName.ToString();

	            // check for overriding manual action
                var overrideActions = adDataAccessProvider.ReadChildUrlPayloads<OverrideRemediationAction>(userDistinguishedName, 0).ToList();

                // When overrides exist, both the Remediated flag and the delay timer are bypassed,
                // so even an already remediated item is processed again.
                var hasManualAction = overrideActions.Any();

                if (hasManualAction)
                {
                    loggerService.Info(
                        LogEventCategory.PolicyEnforcement,
                        LogEventFunctionalArea.ScheduledMaintenance,
                        $"Overrides found to remediation action specified for compromised account {item.AccountName} detected at {item.CompromiseDetectedAt}.");
                }
                else
                {
                    // An item with an immediate action that is not marked remediated is only
                    // marked and written back. No recheck runs and no action is applied.
                    if (!item.Remediated && !item.ActionTaken.IsDelayedRemediation())
                    {
                        // item may have already been through checking but was switched to non-delayed remediation before remediation was completed
                        // or may have been from a certain special case that triggered compromise and remediation instances by this point
                        loggerService.Trace(
                            LogEventCategory.PolicyEnforcement,
                            LogEventFunctionalArea.ScheduledMaintenance,
                            $"{item.AccountName} ({item.AccountGuid}) with non-delayed remediation action ({item.ActionTaken}) is showing as not remediated. Updating status to be remediated and moving on.");
                        item.Remediated = true;
                        adDataAccessProvider.WriteUrlPayload(userDistinguishedName, item);
                        return;
                    }

                    // ShouldRemediateNow writes trace and automation log entries, and the
                    // short-circuit means it runs only for items not yet remediated.
                    if (item.Remediated || !ShouldRemediateNow(item))
                    {
                        // already done or not yet time to do anything
                        return;
                    }
                }

                ValdaTec.Models.CheckPasswordOperationResult operationResult;
	            // The recheck runs on both the override path and the delayed path. If the account
	            // is no longer compromised, nothing is applied, the item is not written and the
	            // overrides are kept for a later run.
	            var recheckCompromised = checker.RecheckAccountForCompromise(settings, item, ldapObjectSkipper, out operationResult);

                if (!recheckCompromised)
	            {
                    // no longer compromised on delay recheck so we wait
	                return;
	            }

                // back here with time to note remediation or time for a manual action

                if (hasManualAction)
                {
                    // Overrides are applied oldest first, so the most recent accepted one is
                    // applied last. Overrides that ApplyOverride rejects are skipped.
                    foreach (var action in overrideActions.OrderBy(o => o.Timestamp))
                    {
                        if (item.ApplyOverride(action))
                        {
                            // A notify-only override resends the alert without touching the
                            // account and does not set Remediated.
                            if (action.Action == RemediationActionType.NotifyOnly)
                            {
                                // can fire away right away
                                var alertSubject = new AlertSubjectCompromisedUserData
                                {
                                    Username = item.AccountName,
                                    UserEmail = action.AccountEmail,
                                    Timestamp = dateTimeProvider.Now,
                                    DetectionDate = item.CompromiseDetectedAt,
                                    EffectivePolicyId = item.EffectivePolicyId,
                                    EffectivePolicyName = item.EffectivePolicyName,
                                    NotifyAffectedUser = true,
                                    ActionTaken = item.ActionTaken,
                                    DelayHours = item.DelayHours,
                                    ManuallyRequestedBy = action.OverrideRequestedBy,
                                    ManualActionId = action.Id,
                                    NativeGuid = item.AccountGuid
                                };

                                // NotifyAffectedUser is forced to true here, and the email comes
                                // from the override action rather than from the item.
                                alertSender.ReSendCompromiseAlert(item.CompromiseType, alertSubject);
                            }
                            else
                            {
                                remediationProvider.HandleCompromiseWithManualRemediation(item, action.OverrideRequestedBy, action.Id);
                                // Remediated is set after the call whether or not the action could
                                // be applied, since HandleCompromiseWithManualRemediation returns
                                // no result.
                                item.Remediated = true;
                            }
                        }
                    }
                }
                else
                {
                    // normal delayed compromised remediation
                    remediationProvider.HandleCompromiseDelayed(item);
                    // As on the manual path, the flag is set unconditionally after the provider
                    // call.
                    item.Remediated = true;
                }

                // update so we dont remediate again later
                adDataAccessProvider.WriteUrlPayload(userDistinguishedName, item);

                // remove manual actions they we AT minimum applied or did not apply because a there was an override found for a delayed remediation case
                foreach (var action in overrideActions)
                {
                    // Every override read earlier is soft-deleted, including ones ApplyOverride
                    // rejected, so none of them is considered again on a later run.
                    var actionId = AdContainerId.GarsaviaCompromisedUserOverride(item.AccountGuid, action.Id);
                    var adsPath = actionId.DistinguishedName.ToString();
                    
                    // The existence check skips objects already gone. A deletion between the check
                    // and the soft delete is still caught below as NO_SUCH_OBJECT.
                    if (adDataAccessProvider.ObjectExists(adsPath))
                    {
                        adDataAccessProvider.SoftDeleteObject(adsPath);
                    }
                }
	        }
	        catch (Exception ex)
	        {
                // not a big deal if at least one of these objects was edited by someone else during processing
                var ldapCallException = ex as LdapCallException;
		        // A record or override that vanished during processing is logged at debug level
		        // only. Every other exception is logged as an error.
		        if (ldapCallException?.LdapRetCode != null && ldapCallException.LdapRetCode == Wldap32Types.LdapRetCode.NO_SUCH_OBJECT)
		        {
			        loggerService.Debug(
				        LogEventCategory.PolicyEnforcement,
				        LogEventFunctionalArea.ScheduledMaintenance,
				        $"Unable to process delayed remediation record for {item.AccountName}({item.AccountGuid}).{Environment.NewLine}{ex}");
					return;
		        }

		        loggerService.Error(
			        LogEventCategory.PolicyEnforcement,
			        LogEventFunctionalArea.ScheduledMaintenance,
			        ex,
			        $"Unable to process delayed remediation record for {item.AccountName}({item.AccountGuid}).");
			}
		}

		/// <summary>
		/// Logs a trace line and an automation event on both branches, then returns the result of
		/// TimeToRemediate.
		/// </summary>
		private bool ShouldRemediateNow(CompromiseTrackingItem item)
		{
			if (TimeToRemediate(item))
			{
                loggerService.Trace(
                    LogEventCategory.PolicyEnforcement,
                    LogEventFunctionalArea.ScheduledMaintenance,
                    $"Time to apply remediation action for compromised account {item.AccountName} detected at {item.CompromiseDetectedAt} with current policy remediation action of {item.ActionTaken} and delay of {item.DelayHours}");

                loggerService.AutomationInfo(AutomationEventKind.HandleTimeToRemediateEntry, item);

                return true;
			}

            loggerService.Trace(
                LogEventCategory.PolicyEnforcement,
                LogEventFunctionalArea.ScheduledMaintenance,
                $"Not time to remediate compromised account {item.AccountName} detected at {item.CompromiseDetectedAt} with current policy remediation action of {item.ActionTaken} and delay of {item.DelayHours}");

            loggerService.AutomationInfo(AutomationEventKind.HandleNotTimeToRemediateEntry, item);

            return false;
		}

		private bool TimeToRemediate(CompromiseTrackingItem item)
		{
			// With this testing flag DelayHours is counted in minutes. For a detection at 10:00
			// with a delay of 6, the record is due at 10:06 instead of 16:00.
			if (machinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.RemediationDelayInMins))
			{
				return (dateTimeProvider.Now - item.CompromiseDetectedAt).TotalMinutes >= item.DelayHours;
			}
			// The comparison is inclusive, so a record is due exactly when the delay has elapsed.
			// A delay of 0 is due immediately unless the detection time lies in the future.
			return (dateTimeProvider.Now - item.CompromiseDetectedAt).TotalHours >= item.DelayHours;
		}
    }
}
