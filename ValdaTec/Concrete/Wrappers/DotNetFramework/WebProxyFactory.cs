/*
 * Builds WebProxy objects for a proxy URL; the overload with credentials sets no local bypass, an
 * empty bypass list and a NetworkCredential.
 */
using System.Net;
using ValdaTec.Abstract.DotNetFramework;


namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class WebProxyFactory : IWebProxyFactory
    {
        public IWebProxy Create(string url)
        {
            return new WebProxy(url);
        }

        public IWebProxy Create(string url, string username, string password)
        {
            var networkCredential = new NetworkCredential(username, password);
            return new WebProxy(url, false, new string[0], networkCredential);
        }
    }
}
