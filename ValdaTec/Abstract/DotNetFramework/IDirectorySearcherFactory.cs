/*
 * Creates an IDirectorySearcher for the IDirectoryEntry it will search.
 */
namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IDirectorySearcherFactory
    {
        IDirectorySearcher Create(IDirectoryEntry entry);
    }
}
