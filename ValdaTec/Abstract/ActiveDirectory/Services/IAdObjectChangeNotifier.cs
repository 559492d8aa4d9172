/*
 * Declares a disposable registry of directory change listeners. A handler is registered on an LDAP
 * path and keyed either by a caller-chosen call-site string or by the delegate itself. Each key
 * form has an unregister that takes that same key, so a caller must keep the string or delegate it
 * registered with. The two Listen overloads take a path, filter, attributes, scope and opaque
 * state data. They differ only in the callback's return type: a bool, or a built
 * AdObjectChangedEventArgs.
 */
using ValdaTec.Models.Events;
using System;
using System.DirectoryServices.Protocols;

namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    public interface IAdObjectChangeNotifier : IDisposable
    {
        void RegisterChangeEventHandler(string ldapPath, string handlerCallSite, Action<AdObjectChangedEventArgs> handler);
        void UnregisterChangeEventHandler(string ldapPath, string handlerCallSite);
        void RegisterChangeEventHandler(string ldapPath, Action<AdObjectChangedEventArgs> handler);
        void UnregisterChangeEventHandler(string ldapPath, Action<AdObjectChangedEventArgs> handler);
        void ListenForContainerDataChangesBaseScope(string ldapPath);
        void Listen(string ldapPath, string ldapFilter, string[] requiredAttributes, SearchScope scope, object stateData, Func<Concrete.ActiveDirectory.Services.ChangeCallbackContext, SearchResultEntry, bool> changeFilter);

        void Listen(string ldapPath, string ldapFilter, string[] requiredAttributes, SearchScope scope, object stateData, Func<Concrete.ActiveDirectory.Services.ChangeCallbackContext, SearchResultEntry, AdObjectChangedEventArgs> didChangeFunc);
        void ListenForContainerDataChangesBaseScope(string ldapPath, string handlerCallSite, Action<AdObjectChangedEventArgs> handler);
    }
}
