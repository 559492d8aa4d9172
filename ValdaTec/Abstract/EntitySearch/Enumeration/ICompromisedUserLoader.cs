/*
 * Offers a blocking Load and a LoadAsync that returns an ITaskFunc of the same list; both take a
 * manual-reset cancel event and a limit that defaults to zero.
 */
using System.Collections.Generic;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.EntitySearch;

namespace ValdaTec.Abstract.EntitySearch.Enumeration
{
    public interface ICompromisedUserLoader
    {
        ITaskFunc<IReadOnlyList<IActiveDirectoryUserCompromiseInfo>> LoadAsync(
            IManualResetEvent cancelEvent,
            int limit = 0);

        IReadOnlyList<IActiveDirectoryUserCompromiseInfo> Load(
            IManualResetEvent cancelEvent,
            int limit = 0);
    }
}
