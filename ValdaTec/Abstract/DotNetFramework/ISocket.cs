/*
 * Covers server use through Bind, Listen and Accept, client use through Connect, and stream
 * creation.
 */
using System;
using System.IO;
using System.Net;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface ISocket : IDisposable
    {
        ISocket Accept();
        void Bind(IPEndPoint endPoint);
        void Close();
        Stream CreateStream();
        void Listen(int backlog);
        void Connect(string host, int port);
    }
}
