/*
 * Declares read-only health flags plus access to a shared ServiceHealthStatusData object. GetValue
 * reads through a getter and SetValue changes it through a setter. PerformGatedRead hands the
 * caller a function that returns the data.
 */
using System;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Abstract
{
    public interface IServiceHealthStatus
    {
        bool AreApisReachable { get; }
        bool IsActiveDirectoryAvailable { get; }
        ApiKeyStatus KeyStatus { get; }
        DateTime? LastErrorTime { get; }
        bool DacQueueIsStalled { get; }

        T GetValue<T>(Func<ServiceHealthStatusData, T> getter);
        void SetValue(Action<ServiceHealthStatusData> setter);
        void PerformGatedRead(Action<Func<ServiceHealthStatusData>> readAction);
    }
}
