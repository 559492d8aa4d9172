/*
 * Wraps a stream in a writer, with a separate Unicode variant.
 */
using System.IO;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IStreamWriterFactory
    {
        IStreamWriter Create(Stream stream);
        IStreamWriter CreateUnicode(Stream stream);
    }
}
