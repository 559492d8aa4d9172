using System;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IWebClientHeaders : IDisposable
    {
        /// <summary>
        /// Headers are read and set by name through the indexer.
        /// </summary>
        string this[string header] { get; set; }
    }
}
