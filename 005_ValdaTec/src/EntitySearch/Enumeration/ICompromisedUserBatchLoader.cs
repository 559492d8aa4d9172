using System;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.Events;

namespace ValdaTec.Abstract.EntitySearch.Enumeration
{
    public interface ICompromisedUserBatchLoader
    {
        event EventHandler BeforeEnumeration;
        event EventHandler<ProtectedEntityLoadedEventArgs> BatchLoaded;
        event EventHandler AfterEnumeration;

        ITask LoadAsync(IManualResetEvent cancelEvent);
    }
}
