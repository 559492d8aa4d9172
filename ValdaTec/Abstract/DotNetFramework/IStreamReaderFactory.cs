/*
 * Wraps a stream in a reader, with a separate Unicode variant.
 */
using System.IO;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IStreamReaderFactory
    {
        IStreamReader Create(Stream stream);
        IStreamReader CreateUnicode(Stream stream);
    }
}
