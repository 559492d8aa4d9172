/*
 * NotifyTerminating raises AppTerminating with the caller as sender, and does nothing when no
 * handler is subscribed.
 */
namespace ValdaTec.Concrete
{
    using System;

    using ValdaTec.Abstract;

    /// <inheritdoc />
    public class TerminationNotifier: ITerminationNotifier
    {
        /// <inheritdoc />
        public event EventHandler AppTerminating;

        /// <inheritdoc />
        public void NotifyTerminating(object sender)
        {
            this.AppTerminating?.Invoke(sender, EventArgs.Empty);
        }
    }
}
