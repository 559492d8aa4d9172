using System.Threading;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    /// <summary>
    /// An unnamed (process-local) mutex.
    /// </summary>
    public class MutexWrapper : IMutex
    {
        private readonly Mutex innerMutex;

        public MutexWrapper()
        {
            innerMutex = new Mutex(false);
        }

        public void WaitOne()
        {
            try
            {
                innerMutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                // the previous owner's thread ended without releasing: the mutex is now owned by this thread
            }
        }

        public void ReleaseMutex()
        {
            innerMutex.ReleaseMutex();
        }

        public void Dispose()
        {
            innerMutex.Dispose();
        }
    }
}
