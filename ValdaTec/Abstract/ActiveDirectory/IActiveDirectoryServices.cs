/*
 * Combines fourteen directory service interfaces and IDisposable into one contract, so a single
 * implementation covers everything from domain information and name resolution to container
 * storage, search, security and change notification. It adds one settable error callback.
 */
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Models.Events;
using System;
using static ValdaTec.NetworkConstants;

namespace ValdaTec.Abstract.ActiveDirectory
{
    public interface IActiveDirectoryServices :
        IJoinedDomainInfo,
        IDomainInfo,
        IDistinguishedNameResolver,
        IAdContainerDataStorage,
        IAdBlobReader,
        IAdBlobWriter,
        IAdSearch,
        IAdObjectExistenceChecker,
        IAdObjectSecurity,
        IDomainControllerFinder,
        IAdObjectQueryProvider,
        IAdServerVersionChecker,
        IAdDistinguishedNameLookup,
        IAdObjectChangeNotifier,
        IDisposable
    {
        /// <summary>
        /// A settable callback that maps an access error event to a handling result. The storage
        /// and query-provider event interfaces declare the same property shape.
        /// </summary>
        Func<AdObjectAccessErrorEventArgs, ValdaTec.Models.ActiveDirectory.AdObjectAccessErrorHandlingResult> ObjectAccessErrorFunc { get; set; }
    }
}
