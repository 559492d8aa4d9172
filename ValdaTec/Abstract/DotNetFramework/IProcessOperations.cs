/*
 * Takes a process name and a module file name without a path; failOpen defaults to true.
 */
namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IProcessOperations
    {
        bool IsModuleLoadedIntoProcess(string processName, string moduleFilenameNoPath, bool failOpen = true);
    }
}
