/*
 * Resolves the host name of the local machine by a DNS lookup of "Localhost".
 */
using ValdaTec.Abstract.DotNetFramework;
using System.Net;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class DnsWrapper : IDns
    {
        public string GetLocalHostName()
        {
            return Dns.GetHostEntry("Localhost").HostName;
        }
    }
}
