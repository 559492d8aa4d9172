using System.Security.Policy;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    /// <summary>
    /// Wraps the original <see cref="System.IO.IsolatedStorage.IsolatedStorageFile"/> factory pattern.
    /// </summary>
    public class IsolatedFileStorageFactory : IIsolatedFileStorageFactory
    {
        /// <summary>
        /// Creates <see cref="IsolatedFileStorageWrapper"/> for current domain evidence.
        /// </summary>
        public IIsolatedFileStorage CreateForAssemblyMachineScope()
        {
            // Assembly plus Machine scope gives one store per strong-named assembly, shared by
            // every user on the machine. The domain evidence type has no effect without the Domain
            // flag.
            return new IsolatedFileStorageWrapper(System.IO.IsolatedStorage.IsolatedStorageFile
                .GetStore(System.IO.IsolatedStorage.IsolatedStorageScope.Assembly | System.IO.IsolatedStorage.IsolatedStorageScope.Machine,
                    typeof (StrongName),
                    typeof (StrongName)));
        }
    }
}
