using System;
using System.Diagnostics;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class ProcessOperations : IProcessOperations
    {
        /// <summary>
        /// True when a running process with the given name has loaded the module (file name without path).
        /// When the processes cannot be inspected, returns <paramref name="failOpen"/>.
        /// </summary>
        public bool IsModuleLoadedIntoProcess(string processName, string moduleFilenameNoPath, bool failOpen = true)
        {
            Process[] processes;
            try
            {
                processes = Process.GetProcessesByName(processName);
            }
            catch (Exception)
            {
                return failOpen;
            }

            var inspectionFailed = false;
            try
            {
                foreach (var process in processes)
                {
                    try
                    {
                        foreach (ProcessModule module in process.Modules)
                        {
                            if (string.Equals(module.ModuleName, moduleFilenameNoPath, StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        inspectionFailed = true;
                    }
                }
            }
            finally
            {
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }

            return inspectionFailed && failOpen;
        }
    }
}
