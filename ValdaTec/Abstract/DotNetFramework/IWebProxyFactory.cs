using System.Net;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IWebProxyFactory
    {
        IWebProxy Create(string url);
        /// <summary>
        /// The overload with username and password builds a proxy with credentials.
        /// </summary>
        IWebProxy Create(string url, string username, string password);
    }
}
