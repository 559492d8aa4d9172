/*
 * Declares a wait for a given TimeSpan that returns nothing.
 */
using System;

namespace ValdaTec.Abstract
{
    public interface IWaitService
    {
        void Wait(TimeSpan timeSpan);
    }
}
