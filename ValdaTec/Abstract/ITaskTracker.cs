/*
 * Declares registering and deregistering ITask objects and waiting for all of them.
 */
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Abstract
{
    public interface ITaskTracker
    {
        void RegisterTask(ITask task);
        void DeregisterTask(ITask task);

        void WaitForAll();
    }
}
