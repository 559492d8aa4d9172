/*
 * Sends the contents of a local file as one line over a TCP connection and saves the single line
 * that comes back to another file. Execute creates and connects a socket, then wraps its stream in
 * a writer and a reader. It writes the flattened input, flushes, reads one reply line and writes
 * it to the output file. Any exception is printed to the console and not rethrown, so the caller
 * gets no sign of failure.
 */
using System;
using System.IO;
using System.Net.Sockets;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.E2E;

namespace ValdaTec.Concrete.E2E
{
    public class E2EClient : IE2EClient
    {
        private readonly ISocketFactory socketFactory;
        private readonly IStreamReaderFactory readerFactory;
        private readonly IStreamWriterFactory writerFactory;
        private readonly IFileOperations fileOperations;

        public E2EClient(ISocketFactory socketFactory, IStreamReaderFactory readerFactory, IStreamWriterFactory writerFactory, IFileOperations fileOperations)
        {
            this.socketFactory = socketFactory;
            this.readerFactory = readerFactory;
            this.writerFactory = writerFactory;
            this.fileOperations = fileOperations;
        }

        public void Execute(string host, int port, string inputFile, string outputFile)
        {
            try
            {
                using (ISocket socket = socketFactory.Create(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    socket.Connect(host, port);
                    try
                    {
                        using (Stream stream = socket.CreateStream())
                        using (IStreamWriter writer = writerFactory.Create(stream))
                        using (IStreamReader reader = readerFactory.Create(stream))
                        {
                            // Stripping CRLF and LF makes the whole file a single line, because
                            // the reply is read line by line and the request is framed the same
                            // way; "{\n \"a\":1\n}" is sent as "{ \"a\":1}".
                            writer.WriteLine(fileOperations.ReadAllText(inputFile).Replace("\r\n", string.Empty).Replace("\n", string.Empty));
                            // Flushing before reading pushes the buffered request onto the wire;
                            // without it both ends could wait on each other.
                            writer.Flush();
                            string result = reader.ReadLine();
                            fileOperations.WriteAllText(outputFile, result);
                        }
                    }
                    finally
                    {
                        // Runs even when stream setup or I/O throws, before the outer using
                        // disposes the socket.
                        socket.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }       
    }
}
