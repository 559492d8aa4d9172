using System;
using System.Collections;

namespace ValdaTec.Abstract.DotNetFramework
{
    /// <summary>
    /// The results of a directory search; enumerating it yields <see cref="ISearchResult"/> items.
    /// </summary>
    public interface ISearchResultCollection : IEnumerable, IDisposable
    {
        int Count { get; }
    }
}
