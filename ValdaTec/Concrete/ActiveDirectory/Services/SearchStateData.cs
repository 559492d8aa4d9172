using System;

namespace ValdaTec.Concrete.ActiveDirectory.Services
{
    /// <summary>
    /// Pairs an ongoing asynchronous search operation with the context that started it
    /// </summary>
    public class SearchStateData
    {
        /// <summary>
        /// Context used to issue the search request
        /// </summary>
        public ChangeCallbackContext Context { get; set; }

        /// <summary>
        /// Handle of the pending asynchronous search operation
        /// </summary>
        public IAsyncResult SearchResult { get; set; }
    }
}
