/*
 * Records one detected compromise of an account, with the remediation currently expected for it
 * and a history of past remediations. The password rejection type is derived lazily from the
 * rejection reasons and cached until those reasons are replaced. ApplyOverride appends an override
 * entry to ActionHistory. If the history is empty, it first snapshots the current remediation, and
 * for actions other than NotifyOnly it also rewrites the item's current remediation fields.
 * OverrideRemediationAction carries the request and HistoricalRemediation is the stored entry.
 */
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.PolicyEnforcement;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ValdaTec.Models.DataStorage.ActiveDirectory
{
	public class CompromiseTrackingItem
	{
		/// <summary>
		/// Null means not yet computed; the RejectionReasons setter resets it to null.
		/// </summary>
		private PasswordRejectionType? passwordRejectionType = null;
		private IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> rejectionReasons;

		public CompromiseTrackingItem()
		{
			ActionHistory = new HistoricalRemediation[0];
			rejectionReasons = new Dictionary<PasswordRejectionReason, MatchAttributesBase>();
		}

		public string AccountGuid { get; set; }

		public string AccountName { get; set; }

		public string AccountEmail { get; set; }

		public string EffectivePolicyId { get; set; }

		public string EffectivePolicyName { get; set; }

		public CompromiseAlertType CompromiseType { get; set; }

		public DateTime CompromiseDetectedAt { get; set; }

		public bool Remediated { get; set; }

		public RemediationActionType ActionTaken { get; set; }

		public int DelayHours { get; set; }

		public bool NotifyAffectedUser { get; set; }

		public string CompromiseClientAlertId { get; set; }

		[JsonIgnore]
		public PasswordRejectionType PasswordRejectionType
		{
			// Computed once from the current reasons and reused; a new reasons dictionary must
			// come through the setter so the cached value is cleared.
			get
			{
				passwordRejectionType ??= Utilities.GetCompromisedOrOutOfPolicyType(rejectionReasons);

				return passwordRejectionType.Value;
			}
		}

		/// <summary>
		/// Replace makes Json.NET assign a new dictionary through the setter instead of filling the
		/// existing one, so the cache reset still happens; a null value becomes an empty
		/// dictionary.
		/// </summary>
		[JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
		public IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> RejectionReasons
		{
			get => rejectionReasons;
			set
			{
				rejectionReasons = value ?? new Dictionary<PasswordRejectionReason, MatchAttributesBase>();
				passwordRejectionType = null;
			}
		}

		public HistoricalRemediation[] ActionHistory { get; set; }

		/// <summary>
		/// Returns false for a null request, for an Id already present in the history (compared
		/// ignoring case), or when any exception is thrown. Example: with an empty history, an
		/// override leaves two entries, a snapshot of the prior state with a null Id followed by
		/// the override entry.
		/// </summary>
		public bool ApplyOverride(OverrideRemediationAction overrideRemediationAction)
		{
			if (overrideRemediationAction == null)
				return false;

			try
			{
				var history = new List<HistoricalRemediation>();
				// A null override Id equals the null Id of a synthesized snapshot, so such an
				// override is refused once a snapshot exists.
				if (ActionHistory.Any())
				{
					// override must happen *before* any subsequent violation refreshes the remediation for this alert
					if (ActionHistory.Any(o => string.Equals(o.Id, overrideRemediationAction.Id, StringComparison.InvariantCultureIgnoreCase)))
						return false;

					history.AddRange(ActionHistory);
				}
				else
				{
					// when history is empty, this alert hasn't yet had any subsequent violations, so we should synthesize a history item before applying the override
					history.Add(
						new HistoricalRemediation
						{
							AccountEmail = AccountEmail,
							ActionTaken = ActionTaken,
							DelayHours = DelayHours,
							NotifyAffectedUser = NotifyAffectedUser,
							Remediated = Remediated,
							OverrideRequestedAt = null,
							OverrideRequestedBy = null,
							Id = null
						});
				}

				// The entry records the override as remediated with no delay, while the item's own
				// state below is set back to not remediated.
				var newHistoryItem = new HistoricalRemediation
				{
					Id = overrideRemediationAction.Id,
					AccountEmail = overrideRemediationAction.AccountEmail,
					ActionTaken = overrideRemediationAction.Action,
					DelayHours = 0,
					NotifyAffectedUser = overrideRemediationAction.NotifyAffectedUser,
					Remediated = true,
					OverrideRequestedAt = overrideRemediationAction.Timestamp,
					OverrideRequestedBy = overrideRemediationAction.OverrideRequestedBy
				};

				// update the current alert remediation expectations for when the next violation is refreshed
				if (overrideRemediationAction.Action != RemediationActionType.NotifyOnly)
				{
					// A blank email in the override keeps the current address.
					if (!string.IsNullOrWhiteSpace(overrideRemediationAction.AccountEmail) &&
						!string.Equals(AccountEmail, overrideRemediationAction.AccountEmail,
							StringComparison.InvariantCultureIgnoreCase))
					{
						AccountEmail = overrideRemediationAction.AccountEmail;
					}

					ActionTaken = overrideRemediationAction.Action;
					DelayHours = 0;
					NotifyAffectedUser = overrideRemediationAction.NotifyAffectedUser;
					Remediated = false;
				}

				// ActionHistory is replaced only after all earlier steps succeed, so an exception
				// leaves the previous array in place.
				history.Add(newHistoryItem);
				ActionHistory = history.ToArray();

				return true;
			}
			catch(Exception) { }

			return false;
		}
	}

	public class OverrideRemediationAction
	{
		public string Id { get; set; }
		public string OverrideRequestedBy { get; set; }
		public string AccountEmail { get; set; }
		public RemediationActionType Action { get; set; }
		public bool NotifyAffectedUser { get; set; }
		public DateTime Timestamp { get; set; }
	}

	/// <summary>
	/// Snapshots made by ApplyOverride carry a null Id, OverrideRequestedAt and
	/// OverrideRequestedBy.
	/// </summary>
	public class HistoricalRemediation
	{
		public string Id { get; set; }
		public string AccountEmail { get; set; }
		public RemediationActionType ActionTaken { get; set; }
		public int DelayHours { get; set; }
		public bool NotifyAffectedUser { get; set; }
		public bool Remediated { get; set; }
		public DateTime? OverrideRequestedAt { get; set; }
		public string OverrideRequestedBy { get; set; }
	}
}
