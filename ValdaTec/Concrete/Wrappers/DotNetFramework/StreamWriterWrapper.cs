/*
 * Forwards line writes to one StreamWriter, which buffers them: text reaches the stream only on
 * Flush or Dispose, and Dispose also closes the underlying stream.
 */
using ValdaTec.Abstract.DotNetFramework;
using System.IO;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class StreamWriterWrapper : IStreamWriter
    {
        private readonly StreamWriter writer;

        public StreamWriterWrapper(StreamWriter writer)
        {
            this.writer = writer;
        }

        public void Dispose()
        {
            writer.Dispose();
        }

        public void Flush()
        {
            writer.Flush();
        }

        public void WriteLine(string text)
        {
            writer.WriteLine(text);
        }
    }
}
