using System;
using System.Collections.Generic;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.EntitySearch;
using ValdaTec.Models.Events;

namespace ValdaTec.Abstract.EntitySearch.Enumeration
{
    public interface IActiveDirectoryProtectedEntityEnumerator
    {
        event EventHandler BeforeEnumeration;
        event EventHandler<ProtectedEntityLoadedEventArgs> ProtectedEntityLoaded;
        event EventHandler AfterEnumeration;

        ITask EnumerateProtectedEntitiesAsync(IManualResetEvent cancelEvent);
        IEnumerable<ActiveDirectoryUser> EnumerateProtectedEntities(IManualResetEvent cancelEvent);

        ITask EnumerateCompromisedAccountsAsync(IManualResetEvent cancelEvent);
        IEnumerable<ActiveDirectoryUser> EnumerateCompromisedAccounts(IManualResetEvent cancelEvent);
    }
}
