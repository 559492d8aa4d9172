/*
 * Declares a monitor controlled by Start and Stop that raises plain EventHandler events for
 * settings, trigger and delegate changes.
 */
using System;

namespace ValdaTec.Abstract
{
    public interface IGarsaviaSettingsChangeMonitor
    {
        event EventHandler SettingsChanged;
        event EventHandler CmpTriggerChanged;
        event EventHandler DelegateChanged;

        void Start();
        void Stop();
    }
}
