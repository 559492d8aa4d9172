/*
 * Declares an AppTerminating event and a call that signals termination with a sender object.
 */
using System;

namespace ValdaTec.Abstract
{
    public interface ITerminationNotifier
    {
        event EventHandler AppTerminating;
        void NotifyTerminating(object sender);
    }
}
