using System;
using System.DirectoryServices.Protocols;

using ValdaTec.Models.Events;

namespace ValdaTec.Concrete.ActiveDirectory.Services
{
    /// <summary>
    /// Holds data required to re-fire an LDAP search operation for change notification detection
    /// </summary>
    public class ChangeCallbackContext
    {
        /// <summary>
        /// Input data holder
        /// </summary>
        public ChangeCallbackContext(ChangeListenerConnectionContext connectionContext, SearchRequest request, Func<ChangeCallbackContext, SearchResultEntry, AdObjectChangedEventArgs> gatherChangeFunc, object stateData)
        {
            // Values are stored as given, with no null checks.
            this.ConnectionContext = connectionContext;
            this.Request = request;
            // ReAddNotificationHandler reissues this same context, so the request and gather
            // function stay fixed across notifications.
            this.GatherChangeFunc = gatherChangeFunc;
            // StateData is the only settable member, so values that must carry over from one
            // notification to the next live here.
            this.StateData = stateData;
        }

        /// <summary>
        /// Connection that initiated the callback
        /// </summary>
        public ChangeListenerConnectionContext ConnectionContext { get; }

        /// <summary>
        /// Search request that triggered the callback
        /// </summary>
        public SearchRequest Request { get; }

        /// <summary>
        /// Function to handle creating the result args for the callback to the ReadOnlyObjectDataChangeNotifier
        /// </summary>
        public Func<ChangeCallbackContext, SearchResultEntry, AdObjectChangedEventArgs> GatherChangeFunc { get; }

        /// <summary>
        /// Generic object for any other information required by the GatherChange function
        /// </summary>
        public object StateData { get; set; }
    }
}
