/*
 * Create takes the same three enums as the Socket constructor.
 */
using System.Net.Sockets;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface ISocketFactory
    {
        ISocket Create(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType);
    }
}
