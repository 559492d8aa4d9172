/*
 * Exposes the System.DirectoryServices DirectoryEntry that an implementing wrapper holds.
 */
using System.DirectoryServices;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IDirectoryEntryHelper
    {
        DirectoryEntry WrappedObject { get; }
    }
}
