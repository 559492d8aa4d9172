using System;

namespace ValdaTec.Models
{
    /// <summary>
    /// Raised when the subscription details of the account changed.
    /// </summary>
    public class SubscriptionDetailsChangedEventArgs : EventArgs
    {
        public SubscriptionDetailsChangedEventArgs(SubscriptionPlanChangedTypes changedTypes)
        {
            ChangedTypes = changedTypes;
        }

        /// <summary>
        /// Kinds of changes detected.
        /// </summary>
        public SubscriptionPlanChangedTypes ChangedTypes { get; }
    }
}
