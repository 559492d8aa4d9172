using System.Collections;
using System.DirectoryServices;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class SearchResultCollectionWrapper : ISearchResultCollection
    {
        private readonly SearchResultCollection innerCollection;

        public SearchResultCollectionWrapper(SearchResultCollection innerCollection)
        {
            this.innerCollection = innerCollection;
        }

        public int Count => innerCollection.Count;

        public IEnumerator GetEnumerator()
        {
            foreach (SearchResult result in innerCollection)
            {
                yield return new SearchResultWrapper(result);
            }
        }

        public void Dispose()
        {
            innerCollection.Dispose();
        }
    }
}
