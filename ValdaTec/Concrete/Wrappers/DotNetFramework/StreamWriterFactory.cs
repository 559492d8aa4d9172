/*
 * Wraps a StreamWriter over the given stream: Create writes UTF-8 without a byte order mark,
 * CreateUnicode writes UTF-16 little-endian with one.
 */
using ValdaTec.Abstract.DotNetFramework;
using System.IO;
using System.Text;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class StreamWriterFactory : IStreamWriterFactory
    {
        public IStreamWriter Create(Stream stream)
        {
            return new StreamWriterWrapper(new StreamWriter(stream));
        }

        public IStreamWriter CreateUnicode(Stream stream)
        {
            return new StreamWriterWrapper(new StreamWriter(stream, Encoding.Unicode));
        }
    }
}
