using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Models.EntitySearch
{
    /// <summary>
    /// A user found by a directory search, waiting to be loaded.
    /// </summary>
    public class AdUserSearchData
    {
        public AdUserSearchData(string nativeGuid, ISearchResult searchResultData)
        {
            NativeGuid = nativeGuid;
            SearchResultData = searchResultData;
        }

        public string NativeGuid { get; }

        public ISearchResult SearchResultData { get; }
    }
}
