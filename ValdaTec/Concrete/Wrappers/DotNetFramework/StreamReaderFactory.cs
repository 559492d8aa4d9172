/*
 * Wraps a StreamReader over the given stream: Create decodes UTF-8 by default, CreateUnicode
 * UTF-16 little-endian, and a byte order mark in the data still overrides either choice.
 */
using ValdaTec.Abstract.DotNetFramework;
using System.IO;
using System.Text;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class StreamReaderFactory : IStreamReaderFactory
    {
        public IStreamReader Create(Stream stream)
        {
            return new StreamReaderWrapper(new StreamReader(stream));
        }

        public IStreamReader CreateUnicode(Stream stream)
        {
            return new StreamReaderWrapper(new StreamReader(stream, Encoding.Unicode));
        }
    }
}
