/*
 * Declares a settable callback that turns an AD object access error event into a handling result.
 */
using ValdaTec.Models.Events;
using System;

namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    public interface IAdContainerDataStorageEvents
    {
        Func<AdObjectAccessErrorEventArgs, ValdaTec.Models.ActiveDirectory.AdObjectAccessErrorHandlingResult> ObjectAccessErrorFunc { get; set; }
    }
}
