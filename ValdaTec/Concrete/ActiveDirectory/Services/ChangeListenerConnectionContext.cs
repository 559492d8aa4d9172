using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;

using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Models;
using ValdaTec.Models.Events;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Concrete.ActiveDirectory.Services
{
    /// <summary>
    /// Holds LDAP connection used by external change notification handler (cookie-cutter by microsoft) providers.  Will initialize once, whenever
    /// a request is made for the first time, and provide a handle to it.  The overall structure of pub/sub in these libraries is to create a central
    /// publisher that is always listening on a single thread to changes from Active Directory, then uses the multi-cast design pattern to send all
    /// changes upwards to any hosted subscribers.
    /// </summary>
    public class ChangeListenerConnectionContext : IDisposable
    {
        private readonly IDomainControllerFinder domainControllerFinder;
        private readonly ILoggerService logger;
        /// <summary>
        /// Guards both the connection and asyncSearchResults. Members that call each other while
        /// holding it, such as BeginSearch calling CanHandleMore and Connection, rely on Monitor
        /// locks being reentrant on the same thread.
        /// </summary>
        private readonly object syncObject = new object();

        /// <summary>
        /// Aggregate grouping of all async search results (think SignalR's group design pattern, since in AD there is a maximum of 5 active daemons
        /// allowed per connection)
        /// </summary>
        private readonly List<SearchStateData> asyncSearchResults;

        /// <summary>
        /// LDAP connection shared between any hosted change listener provider
        /// </summary>
        private LdapConnection connection;



        public ChangeListenerConnectionContext(IDomainControllerFinder domainControllerFinder, ILoggerService logger)
        {
            this.domainControllerFinder = domainControllerFinder;
            this.logger = logger;

            // One entry per pending search. CanHandleMore keeps the count below 5.
            this.asyncSearchResults = new List<SearchStateData>();
        }

        /// <summary>
        /// Shared LDAP connection, created under lock on first access
        /// </summary>
        public LdapConnection Connection => GetConnection();

        /// <summary>
        /// Returns true if the request to track changes for an object can be handled by initializing 
        /// another listener against Active Directory
        /// </summary>
        public bool CanHandleMore
        {
            get
            {
                lock (syncObject)
                {
                    //Active Directory allows a maximum of 5 async search operations over a normal direct bind
                    //https://msdn.microsoft.com/en-us/library/system.directoryservices.protocols.directorynotificationcontrol(v=vs.110).aspx
                    return asyncSearchResults.Count < 5;
                }
            }
        }

        /// <summary>
        /// Removes a specific search state data from the aggregate collection of ongoing search operations
        /// </summary>
        /// <param name="asyncSearchResult"></param>
        /// <returns></returns>
        public bool Remove(IAsyncResult asyncSearchResult)
        {
            lock (syncObject)
            {
                // Matches by handle reference and does not abort the search. An unknown handle
                // returns false.
                return asyncSearchResults.RemoveAll(x => x.SearchResult == asyncSearchResult) > 0;
            }

        }

        /// <summary>
        /// For non-auto clear (change persistence) directory data, initiates count unregistration and connection abort for a specific
        /// search (poller / LDAP item) to be initiated
        /// </summary>
        /// <param name="ldapPath"></param>
        /// <returns></returns>
        public bool CancelAndRemove(string ldapPath)
        {
            lock (syncObject)
            {
                // The request DN was stored without protocol, so the path is normalized the same
                // way and compared case-insensitively. Only the first match is handled.
                SearchStateData oldAsync = asyncSearchResults
                    .FirstOrDefault(x => string.Equals(x.Context.Request.DistinguishedName,
                        LdapStringUtils.EnsureDnDoesNotHaveProtocol(ldapPath), StringComparison.CurrentCultureIgnoreCase));

                if (oldAsync != null)
                {
                    try
                    {
                        // If the abort fails, the exception is swallowed and the entry is still
                        // removed below.
                        Connection.Abort(oldAsync.SearchResult);
                    }
                    catch
                    {
                        //noop, this means there is no active search operation
                    }

                    return asyncSearchResults.Remove(oldAsync);
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Adds a change notification handler if in under the maximum allowed 5 daemons per LDAP connection
        /// </summary>
        public void AddNotificationHandler(string ldapPath, string ldapFilter, string[] requiredAttributes, SearchScope scope,
            AsyncCallback callback, Func<ChangeCallbackContext, SearchResultEntry, AdObjectChangedEventArgs> gatherChangeFunc, object stateData)
        {
            lock (syncObject)
            {
                logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,
                    $"Registering change notifier for: {ldapPath}");

                // The protocol is stripped here so CancelAndRemove can later match on this DN.
                SearchRequest searchRequest = new SearchRequest(LdapStringUtils.EnsureDnDoesNotHaveProtocol(ldapPath),
                    ldapFilter, scope, requiredAttributes);

                // With this control the search stays open, and the server returns entries as they
                // change instead of completing.
                searchRequest.Controls.Add(new DirectoryNotificationControl());

                // If BeginSearch declines because the limit is reached or there is no connection,
                // this method still returns normally, and nothing is registered.
                BeginSearch(new ChangeCallbackContext(this, searchRequest, gatherChangeFunc, stateData), callback);
            }
        }

        /// <summary>
        /// Re-adds a change notification handler using a pre-existing request
        /// </summary>
        public void ReAddNotificationHandler(ChangeCallbackContext callbackContext, AsyncCallback callback)
        {
            lock (syncObject)
            {
                logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,
                    $"Re-registering change notifier for: {callbackContext.Request.DistinguishedName}");

                // Any earlier entry for this context is not removed here. It keeps counting toward
                // the limit until Remove is called with its handle.
                BeginSearch(callbackContext, callback);
            }
        }

        /// <summary>
        /// Internal handler to actually register the change handler
        /// </summary>
        private bool BeginSearch(ChangeCallbackContext callbackContext, AsyncCallback callback)
        {
            lock (syncObject)
            {
                // The search below times out after one day. ReturnPartialResultsAndNotifyCallback
                // invokes the callback for each change as it arrives.
                if (CanHandleMore)
                {
                    //BeginSendRequest aggressively throws ObjectDisposedException and NullRef exceptions, have to guard inside lock
                    IAsyncResult asyncSearchResult = Connection?
                            .BeginSendRequest(callbackContext.Request, TimeSpan.FromDays(1), PartialResultProcessing.ReturnPartialResultsAndNotifyCallback,
                                callback, callbackContext);

                    // A null result means no connection could be created because no domain
                    // controller was found.
                    if (asyncSearchResult != null)
                    {
                        asyncSearchResults.Add(new SearchStateData()
                        {
                            Context = callbackContext,
                            SearchResult = asyncSearchResult
                        });
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Aborts all search operations and disposes of the LDAP connection
        /// </summary>
        public void Dispose()
        {
            lock (syncObject)
            {
                // Entries are only added when a connection exists.
                if (this.connection != null)
                {
                    foreach (SearchStateData asyncSearch in this.asyncSearchResults)
                    {
                        //Aborting each pending search before disposing the connection
                        if (asyncSearch == null)
                        {
                            continue;
                        }

                        // Abort failures are ignored so that the remaining searches are still
                        // aborted and the connection is still disposed.
                        try
                        {
                            this.connection.Abort(asyncSearch.SearchResult);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    this.connection?.Dispose();
                    // After this, the next Connection access builds a fresh connection.
                    this.connection = null;
                }

                this.asyncSearchResults.Clear();
            }

        }


        private LdapConnection GetConnection()
        {
            lock (syncObject)
            {
                if (this.connection == null)
                {
                    // If no controller is found, the connection stays null, Connection returns
                    // null, and the lookup runs again on the next access.
                    string primaryAddress = this.domainControllerFinder.FindFirstDomainController();

                    if (!string.IsNullOrWhiteSpace(primaryAddress))
                    {
                        this.connection = new LdapConnection(primaryAddress);
                        this.connection.SessionOptions.AutoReconnect = true;
                        // The bind happens implicitly on the first request, and AutoReconnect
                        // restores the session after a drop.
                        this.connection.AutoBind = true;
                    }
                }

                return this.connection;
            }
        }

    }
}
