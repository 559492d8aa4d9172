/*
 * Wraps DirectorySearcher behind IDirectorySearcher, with paged results of 1000 entries per page
 * and a five-second server time limit per page. Callers set the filter, scope and properties to
 * load, then call FindOne or FindAll. Both log the search root and filter and wrap the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class DirectorySearcherWrapper : IDirectorySearcher
    {
        private readonly DirectorySearcher innerSearcher;
        private readonly ILoggerService logger;

        public DirectorySearcherWrapper(DirectoryEntry container, ILoggerService logger)
        {
            this.innerSearcher = new DirectorySearcher(container);
            // A non-zero PageSize turns on paged searching, so result sets larger than one page
            // are fetched in pages.
            this.innerSearcher.PageSize = 1000;
            this.innerSearcher.ServerPageTimeLimit = TimeSpan.FromSeconds(5);
            this.logger = logger;
        }

        /// <summary>
        /// No logger is set here, so LogSearch's null-conditional call writes nothing for searchers
        /// made this way.
        /// </summary>
        public DirectorySearcherWrapper()
        {
            this.innerSearcher = new DirectorySearcher();
            this.innerSearcher.PageSize = 1000;
            this.innerSearcher.ServerPageTimeLimit = TimeSpan.FromSeconds(5);
        }

        public string Filter { get => innerSearcher.Filter; set => innerSearcher.Filter = value; }
        public SearchScope SearchScope { get => innerSearcher.SearchScope; set => innerSearcher.SearchScope = value; }
        public bool Tombstone { get => innerSearcher.Tombstone; set => innerSearcher.Tombstone = value; }
        public string AttributeScopeQuery { get => innerSearcher.AttributeScopeQuery; set => innerSearcher.AttributeScopeQuery = value; }

        public void AddPropertyToLoad(string name)
        {
            innerSearcher.PropertiesToLoad.Add(name);
        }

        public void AddPropertiesToLoad(IEnumerable<string> names)
        {
            foreach (var name in names)
            {
                innerSearcher.PropertiesToLoad.Add(name);
            }
        }

        public void Dispose() => innerSearcher.Dispose();

        public bool Exists()
        {
            // Runs a full FindOne search, logging included, and discards the result.
            return FindOne() != null;
        }

        public ISearchResult FindOne()
        {
            LogSearch();
            var innerResult = innerSearcher.FindOne();
            // DirectorySearcher.FindOne returns null when nothing matches, and the wrapper passes
            // that on.
            if (innerResult == null)
                return null;
            return new SearchResultWrapper(innerResult);
        }

        public ISearchResultCollection FindAll()
        {
            LogSearch();
            return new SearchResultCollectionWrapper(innerSearcher.FindAll());
        }

        public void SetSorting(string propertyName, bool asc)
        {
            // Replaces any earlier sort, so only one sort key is ever active.
            innerSearcher.Sort = new SortOption(propertyName, asc ? SortDirection.Ascending : SortDirection.Descending);
        }

        private void LogSearch()
        {
            logger?.Trace(TraceLoggingCategory.AdAccessTracing, "LDAP SEARCH: Root=" + innerSearcher.SearchRoot?.Path + " Filter=" + innerSearcher.Filter);
        }

    }
}
