/*
 * Declares directory searches that pass each hit to a foundAction callback and report failures to
 * an errorAction callback instead of returning results. Each method returns an int.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    public interface IAdSearch
    {
        int FindOne(string searchIn, string filter, SearchScope scope, IEnumerable<string> propertiesToLoad, Action<ISearchResult> foundAction, Action<Exception> errorAction);
        int FindOne(string filter, SearchScope scope, IEnumerable<string> propertiesToLoad, Action<ISearchResult> foundAction, Action<Exception> errorAction);

        /// <summary>
        /// FindAll also takes a cancel event and a TimeSpan throttle. For both searches, the
        /// overloads without searchIn take no explicit search base.
        /// </summary>
        int FindAll(string searchIn, string filter, SearchScope scope, IEnumerable<string> propertiesToLoad, IManualResetEvent cancelEvent, TimeSpan throttleMs, Action<ISearchResult> foundAction, Action<Exception> errorAction);
        int FindAll(string filter, SearchScope scope, IEnumerable<string> propertiesToLoad, IManualResetEvent cancelEvent, TimeSpan throttleMs, Action<ISearchResult> foundAction, Action<Exception> errorAction);
    }
}
