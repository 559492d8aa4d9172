/*
 * Keeps a registry of change handlers keyed first by DN and then by a call-site string. It runs
 * asynchronous LDAP change-notification searches through a pool of ChangeListenerConnectionContext
 * objects. Listen and ListenForContainerDataChangesBaseScope add a request to a context that can
 * take more, with NotifyPartialResults as the callback and a gather function that turns a changed
 * entry into event args or null. NotifyPartialResults reads the partial results, filters
 * base-scope results to the requested DN, runs the gather function, and invokes each handler
 * registered for the request DN on its own Task. A completed request is handed back to a context
 * by ListenAgain so watching continues.
 */
using Newtonsoft.Json;
using ValdaTec.Models;
using System;
using System.DirectoryServices.Protocols;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValdaTec.Models.Events;
using ValdaTec.Models.Ldap;
using LdapDirectoryObjectAttribute = ValdaTec.Models.Ldap.LdapDirectoryObjectAttribute;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.ActiveDirectory;

namespace ValdaTec.Concrete.ActiveDirectory.Services
{
    public class AdObjectChangeNotifier : IAdObjectChangeNotifier, IDisposable
    {
        private readonly IDomainControllerFinder domainControllerFinder;
        private readonly ILoggerService logger;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        /// <summary>
        /// Pool of listener connections; a new one is added only when no existing context reports
        /// CanHandleMore. Dispose disposes and clears it.
        /// </summary>
        private readonly List<ChangeListenerConnectionContext> contexts;
        /// <summary>
        /// Outer key is a DN with any protocol prefix stripped, inner key a call-site string, both
        /// compared case-insensitively. A DN entry is removed by UnregisterChangeEventHandler once
        /// its handler map is empty.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Action<AdObjectChangedEventArgs>>> eventHandlers;
        /// <summary>
        /// Guards contexts, eventHandlers and listeningDns, since notification callbacks arrive on
        /// other threads. C# lock is reentrant, so methods that lock and then call other locking
        /// methods on the same thread do not deadlock.
        /// </summary>
        private readonly object syncObject = new object();
        /// <summary>
        /// DNs for which ListenForContainerDataChangesBaseScope has already started a base-scope
        /// url watch, so later calls for the same DN only add handlers.
        /// </summary>
        private readonly HashSet<string> listeningDns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public AdObjectChangeNotifier(IDomainControllerFinder domainControllerFinder, ILoggerService logger,
            IAdDataAccessProvider adDataAccessProvider)
        {
            this.domainControllerFinder = domainControllerFinder;
            this.logger = logger;
            this.adDataAccessProvider = adDataAccessProvider;
            this.contexts = new List<ChangeListenerConnectionContext>();
            this.eventHandlers = new Dictionary<string, Dictionary<string, Action<AdObjectChangedEventArgs>>>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Registration alone starts no search; handlers are only called for DNs that a Listen or
        /// ListenForContainerDataChangesBaseScope request covers. A second registration with a call
        /// site already present on that DN is ignored, so the first handler stays. Errors are
        /// logged, not thrown.
        /// </summary>
        public void RegisterChangeEventHandler(string ldapPath, string handlerCallSite, Action<AdObjectChangedEventArgs> handler)
        {
            lock (this.syncObject)
            {
                try
                {
                    string dn = LdapStringUtils.EnsureDnDoesNotHaveProtocol(ldapPath);

                    if (!this.eventHandlers.TryGetValue(dn, out var dnHandlers))
                    {
                        dnHandlers = new Dictionary<string, Action<AdObjectChangedEventArgs>>(StringComparer.OrdinalIgnoreCase);
                        this.eventHandlers.Add(dn, dnHandlers);
                    }

                    if (!dnHandlers.ContainsKey(handlerCallSite))
                    {
                        this.logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,
                            $"Register change handler on {dn} at {handlerCallSite}");
                        dnHandlers.Add(handlerCallSite, handler);
                    }
                }
                catch (Exception ex)
                {
                    this.logger.Error(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection, ex,
                        $"Encountered error in {this.GetType().Name}.RegisterChangeEventHandler");
                }
            }
        }

        public void RegisterChangeEventHandler(string ldapPath, Action<AdObjectChangedEventArgs> handler)
        {
            // The call site is derived from the delegate, so registering the same delegate again
            // is ignored, and an equivalent delegate (same method and target) can later unregister
            // it.
            this.RegisterChangeEventHandler(ldapPath, GetHandlerCallSite(handler), handler);
        }

        public void UnregisterChangeEventHandler(string ldapPath, Action<AdObjectChangedEventArgs> handler)
        {
            this.UnregisterChangeEventHandler(ldapPath, GetHandlerCallSite(handler));
        }

        /// <summary>
        /// Starts listening for data changes on a container whose handlers are registered separately
        /// (see <see cref="RegisterChangeEventHandler(string, Action{AdObjectChangedEventArgs})"/>).
        /// </summary>
        public void ListenForContainerDataChangesBaseScope(string ldapPath)
        {
            lock (this.syncObject)
            {
                string dn = LdapStringUtils.EnsureDnDoesNotHaveProtocol(ldapPath);

                const string startCallSite = nameof(ListenForContainerDataChangesBaseScope);
                // Starts the watch through the three-argument overload with a do-nothing handler,
                // then removes that handler straight from the dictionary. Because this bypasses
                // UnregisterChangeEventHandler, the search stays active even if the DN is left
                // with an empty handler map, and handlers registered later are notified.
                this.ListenForContainerDataChangesBaseScope(ldapPath, startCallSite, args => { });

                if (this.eventHandlers.TryGetValue(dn, out var startHandlers))
                {
                    startHandlers.Remove(startCallSite);
                }
            }
        }

        private static string GetHandlerCallSite(Action<AdObjectChangedEventArgs> handler)
        {
            // For example, the same instance method on the same object always gives the same key,
            // while the same method on two different objects gives keys that differ in the
            // identity hash after '#'. For static methods the MethodInfo is hashed instead of a
            // target.
            return handler.Method.DeclaringType?.FullName + "." + handler.Method.Name + "#" +
                   System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(handler.Target ?? handler.Method);
        }

        /// <summary>
        /// When the DN's handler map ends up empty, the DN is dropped from eventHandlers and
        /// listeningDns, and every context cancels its requests for it. The emptiness check runs
        /// even when the call site was not found, so an already empty map, as left by the
        /// one-argument ListenForContainerDataChangesBaseScope, is cancelled by any unregister call
        /// on that DN.
        /// </summary>
        public void UnregisterChangeEventHandler(string ldapPath, string handlerCallSite)
        {
            lock (this.syncObject)
            {
                try
                {
                    string dn = LdapStringUtils.EnsureDnDoesNotHaveProtocol(ldapPath);

                    if (this.eventHandlers.TryGetValue(dn, out var dnHandlers))
                    {
                        if (dnHandlers.ContainsKey(handlerCallSite))
                        {
                            this.logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,
                                $"Unregister change handler on {dn} at {handlerCallSite}");
                            dnHandlers.Remove(handlerCallSite);
                        }

                        if (!dnHandlers.Any())
                        {
                            this.eventHandlers.Remove(dn);
                            this.listeningDns.Remove(dn);
                            this.logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,
                                $"Cancel change monitoring for {dn}");
                            foreach (var connectionContext in this.contexts.ToArray())
                            {
                                connectionContext.CancelAndRemove(dn);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.logger.Error(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection, ex,
                        $"Encountered error in {this.GetType().Name}.UnregisterChangeEventHandler");
                }
            }
        }

        /// <summary>
        /// Disposes every context, swallowing its exceptions so the remaining contexts are still
        /// disposed, then clears the pool and the listening set. Registered handlers in
        /// eventHandlers are kept.
        /// </summary>
        public void Dispose()
        {
            lock (this.syncObject)
            {
                foreach (var context in this.contexts)
                {
                    try
                    {
                        context.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
                this.contexts.Clear();
                this.listeningDns.Clear();
            }
        }

        /// <summary>
        /// Start listening for changes on a particular container; <paramref name="changeFilter"/> tells which changed
        /// entries are passed to the registered handlers.
        /// </summary>
        public void Listen(string ldapPath, string ldapFilter, string[] requiredAttributes, SearchScope scope, object stateData,
            Func<ChangeCallbackContext, SearchResultEntry, bool> changeFilter)
        {
            // Adapts the boolean filter to a gather function: true yields event args with no
            // previous JSON value, and false yields null, so no handler runs for that entry.
            this.Listen(ldapPath, ldapFilter, requiredAttributes, scope, stateData,
                (context, entry) => changeFilter(context, entry) ? new AdObjectChangedEventArgs(entry, null) : null);
        }

        /// <summary>
        /// Start listening for changes on a particular container
        /// </summary>
        public void Listen(
            string ldapPath,
            string ldapFilter,
            string[] requiredAttributes,
            SearchScope scope,
            object stateData,
            Func<ChangeCallbackContext, SearchResultEntry, AdObjectChangedEventArgs> gatherChangeFunc
        )
        {
            lock (this.syncObject)
            {
                try
                {
                    // Listen only adds the search; handlers must be registered separately for the
                    // same DN. Any error, including from choosing or creating a context, is logged
                    // and not thrown.
                    var connectionContext = this.NextAvailableChangeListenerConnectionContext();
                    connectionContext.AddNotificationHandler(
                        ldapPath, ldapFilter,
                        requiredAttributes,
                        scope,
                        this.NotifyPartialResults, gatherChangeFunc,
                        stateData
                    );
                }
                catch (Exception ex)
                {
                    this.logger.Error(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection, ex,
                        "Encountered error in Listen");
                }
            }
        }

        public void ListenForContainerDataChangesBaseScope(string ldapPath, string handlerCallSite, Action<AdObjectChangedEventArgs> handler)
        {
            lock (this.syncObject)
            {
                try
                {
                    string dn = LdapStringUtils.EnsureDnDoesNotHaveProtocol(ldapPath);

                    // The url watch is set up once per DN; later calls for the same DN skip
                    // straight to registering the handler.
                    if (!this.listeningDns.Contains(dn))
                    {
                        var stateData = new ContainerDataChangeStateData();

                        // Retrieve explicit initial value of url attribute so we don't possibly treat the first change
                        // as no change (we'd treat as no change if the first change had data that came out of json as null).
                        var dirObject = this.adDataAccessProvider.GetObjectByDn(
                            DistinguishedName.Create(ldapPath).ToString(),
                            new[] { "url" });
                        // Null when the object or the url attribute is missing, so the first
                        // change carrying any non-null url value is reported.
                        stateData.LastKnownUrlValue = dirObject?.Attributes["url"]?.Value?.AsString();

                        // A base-scope search on the object itself, matching any object class and
                        // returning only objectGUID and url.
                        this.NextAvailableChangeListenerConnectionContext().AddNotificationHandler(
                            ldapPath, "(objectClass=*)", new[] { "objectGUID", "url" }, SearchScope.Base,
                            this.NotifyPartialResults,
                            (c, r) =>
                            {
                                // StateData is the single ContainerDataChangeStateData created
                                // above, shared by every callback for this DN, so the last known
                                // value survives across notifications and re-listens.
                                ContainerDataChangeStateData stateDataCast = (ContainerDataChangeStateData)c.StateData;
                                var args = new AdObjectChangedEventArgs(r, stateDataCast.LastKnownUrlValue);
                                this.logger.Trace(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,
                                    $"Last Known JSON: {stateDataCast.LastKnownUrlValue}");
                                this.logger.Trace(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,
                                    $"Current JSON: {args.CurrentJsonData}");
                                // Equal strings mean the url value did not change (for example
                                // another attribute changed), and null suppresses the handlers.
                                // Otherwise the new value is stored before returning, so the next
                                // notification compares against it.
                                if (stateDataCast.LastKnownUrlValue == args.CurrentJsonData)
                                {
                                    return null;
                                }
                                else
                                {
                                    stateDataCast.LastKnownUrlValue = args.CurrentJsonData;
                                    return args;
                                }
                            },
                            stateData
                        );
                        // The DN is marked only after the request was added, so if anything above
                        // throws, the DN stays unmarked and a later call tries again.
                        this.listeningDns.Add(dn);
                    }

                    this.RegisterChangeEventHandler(ldapPath, handlerCallSite, handler);
                }
                catch (Exception ex)
                {
                    this.logger.Error(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection, ex,
                        "Encountered error in ListenForContainerDataChangesBaseScope");
                }
            }
        }

        private ChangeListenerConnectionContext NextAvailableChangeListenerConnectionContext()
        {
            lock (this.syncObject)
            {
                ChangeListenerConnectionContext ret;

                // Returns the first context whose CanHandleMore is true; otherwise it creates a
                // new context and keeps it in the pool.
                var existing = this.contexts.FirstOrDefault(x => x.CanHandleMore);
                if (existing != null)
                {
                    ret = existing;
                }
                else
                {
                    ret = new ChangeListenerConnectionContext(this.domainControllerFinder, this.logger);
                    this.contexts.Add(ret);
                }

                return ret;
            }
        }

        private void ListenAgain(IAsyncResult asyncResult, ChangeCallbackContext callbackContext)
        {
            lock (this.syncObject)
            {
                // Remove returns true for the context that held this async result, and that
                // context gets the request back. If no context held it, the next available context
                // is used. The original callback context is reused, so its state data and gather
                // function carry over.
                var removed = this.contexts.FirstOrDefault(x => x.Remove(asyncResult));
                var connection = removed ?? this.NextAvailableChangeListenerConnectionContext();

                connection.ReAddNotificationHandler(callbackContext, this.NotifyPartialResults);
            }
        }

        /// <summary>
        /// Raise events for changes. A completed result means the listener was disconnected,
        /// so listening is started again.
        /// </summary>
        private void NotifyPartialResults(IAsyncResult asyncResult)
        {
            this.logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,
                "Received AD change notification callback");
            // AsyncState carries the ChangeCallbackContext supplied when the request was added;
            // any other state is only logged.
            var callbackContext = asyncResult.AsyncState as ChangeCallbackContext;
            if (callbackContext != null)
            {
                try
                {
                    if (asyncResult.IsCompleted)
                    {
                        // No results are read from a completed request; it is only re-added.
                        this.ListenAgain(asyncResult, callbackContext);
                        return;
                    }
                    
                    this.logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,
                        "Enumerating AD change notification results");
                    var results = callbackContext.ConnectionContext.Connection.GetPartialResults(asyncResult);
                    this.logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,
                        $"AD change notification results count {results.Count}");
                    // Both DNs go through DistinguishedName.Create and ToString before comparing,
                    // so they are compared in the same text form, ignoring case.
                    DistinguishedName callbackContextDnValue = DistinguishedName.Create(callbackContext.Request.DistinguishedName);
                    foreach (var result in results)
                    {
                        this.logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,
                            $"AD change notification result: {JsonConvert.SerializeObject(result, JsonHelpers.GetSerializerSettings(Formatting.Indented))}");
                        var entry = (SearchResultEntry) result;
                        DistinguishedName resultDnValue = DistinguishedName.Create(entry.DistinguishedName);
                        // Base-scope requests pass only entries whose DN equals the request DN;
                        // other scopes pass every returned entry.
                        if (callbackContext.Request.Scope != SearchScope.Base || string.Equals(callbackContextDnValue.ToString(), resultDnValue.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            // A missing gather function or a null return means the entry is logged
                            // and no handler is called.
                            var eventArgs = callbackContext.GatherChangeFunc?.Invoke(callbackContext, (SearchResultEntry) result);
                            if (eventArgs != null)
                            {
                                lock (this.syncObject)
                                {
                                    // Handlers are found by the request's DN text, using the
                                    // dictionary's case-insensitive comparer.
                                    if (this.eventHandlers.TryGetValue(callbackContext.Request.DistinguishedName,
                                        out var handlers))
                                    {
                                        this.logger.Debug(LogEventCategory.LDAP,
                                            LogEventFunctionalArea.ChangeDetection,
                                            $"Notify {handlers.Count} change handler(s) for {entry.DistinguishedName}");
                                        foreach (var evt in handlers)
                                        {
                                            // Each handler is scheduled on the thread pool while
                                            // the lock is held only for the loop. A slow or
                                            // throwing handler therefore does not block this
                                            // callback or the other handlers, and all handlers
                                            // receive the same event args object.
                                            Task.Run(() =>
                                            {
                                                try
                                                {
                                                    this.logger.Debug(LogEventCategory.LDAP,
                                                        LogEventFunctionalArea.ChangeDetection,
                                                        $"Notify change handler at {evt.Key}");
                                                    evt.Value.Invoke(eventArgs);
                                                }
                                                catch (Exception ex)
                                                {
                                                    // A handler's exception is logged inside its own
                                                    // task and does not reach the notification callback.
                                                    this.logger.Error(LogEventCategory.LDAP,
                                                        LogEventFunctionalArea.ChangeDetection, ex,
                                                        $"Error invoking change handler: {ex.Message}");
                                                }
                                            });
                                        }
                                    }
                                }
                            }
                            else
                            {
                                this.logger.Debug(LogEventCategory.LDAP,
                                    LogEventFunctionalArea.ChangeDetection,
                                    $"Do not notify change handlers for: {entry.DistinguishedName}");
                            }
                        }
                        else
                        {
                            this.logger.Debug(LogEventCategory.LDAP,
                                LogEventFunctionalArea.ChangeDetection,
                                $"Do not notify change handlers.\r\nContext DN: {callbackContext.Request.DistinguishedName}\r\nChanged Object DN: {entry.DistinguishedName}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error while reading or dispatching results is logged and ends processing
                    // of the rest of this batch; the request is not re-added here.
                    this.logger.Error(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection, ex,
                        "AD change notification error receiving result.");
                }
            }
            else
            {
                this.logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection,
                    "AsyncState is WRONG");
            }
        }
    }
}
