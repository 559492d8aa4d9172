/*
 * Forwards bind, listen, accept, connect and close calls to one Socket; each accepted connection
 * comes back as a new wrapper around its own Socket.
 */
using ValdaTec.Abstract.DotNetFramework;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class SocketWrapper : ISocket
    {
        private readonly Socket innerSocket;

        public SocketWrapper(Socket innerSocket)
        {
            this.innerSocket = innerSocket;
        }

        public ISocket Accept()
        {
            return new SocketWrapper(innerSocket.Accept());
        }

        public void Bind(IPEndPoint endPoint)
        {
            innerSocket.Bind(endPoint);
        }

        public void Close()
        {
            innerSocket.Close();
        }

        /// <summary>
        /// A new NetworkStream is made on every call; this constructor does not take ownership, so
        /// disposing the stream leaves the socket open and Close or Dispose must still be called
        /// here.
        /// </summary>
        public Stream CreateStream()
        {
            return new NetworkStream(innerSocket);
        }

        public void Dispose()
        {
            innerSocket.Dispose();
        }

        public void Listen(int backlog)
        {
            innerSocket.Listen(backlog);
        }

        public void Connect(string host, int port)
        {
            innerSocket.Connect(host, port);
        }
    }
}
