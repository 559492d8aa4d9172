/*
 * Creates a new Socket with the given address family, socket type and protocol and hands it back
 * wrapped as ISocket.
 */
using ValdaTec.Abstract.DotNetFramework;
using System.Net.Sockets;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class SocketFactory : ISocketFactory
    {
        public ISocket Create(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
        {
            return new SocketWrapper(new Socket(addressFamily, socketType, protocolType));
        }
    }
}
