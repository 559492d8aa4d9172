/*
 * Creates an isolated storage scoped to the assembly and the machine.
 */
namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IIsolatedFileStorageFactory
    {
        IIsolatedFileStorage CreateForAssemblyMachineScope();
    }
}
