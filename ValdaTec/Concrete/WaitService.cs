/*
 * Blocks the calling thread for the given span with Thread.Sleep.
 */
namespace ValdaTec.Concrete
{
    using System;
    using System.Threading;

    using ValdaTec.Abstract;

    /// <inheritdoc />
    public class WaitService: IWaitService
    {
        /// <inheritdoc />
        public void Wait(TimeSpan timeSpan)
        {
            Thread.Sleep(timeSpan);
        }
    }
}
