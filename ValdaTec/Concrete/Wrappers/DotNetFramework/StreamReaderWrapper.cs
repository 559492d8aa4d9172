/*
 * Forwards line and whole-text reads to one StreamReader; ReadLine returns null at end of stream,
 * and Dispose also closes the underlying stream.
 */
using ValdaTec.Abstract.DotNetFramework;
using System.IO;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class StreamReaderWrapper : IStreamReader
    {
        private readonly StreamReader innerReader;

        public StreamReaderWrapper(StreamReader innerReader)
        {
            this.innerReader = innerReader;
        }

        public void Dispose()
        {
            innerReader.Dispose();
        }

        public string ReadLine()
        {
            return innerReader.ReadLine();
        }

        public string ReadToEnd()
        {
            return innerReader.ReadToEnd();
        }
    }
}
